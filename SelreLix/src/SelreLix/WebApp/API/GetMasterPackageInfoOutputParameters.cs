using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the master package list, or an error.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageInfoOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PackageInfo[] _ReturnValue_;


    } 
}
