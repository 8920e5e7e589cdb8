using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the latest master package ID, or an error.
    /// </summary>
    [DataContract]
    public struct GetLatestMasterPackageOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public System.Guid _ReturnValue_;


    } 
}
