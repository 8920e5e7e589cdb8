using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the active packages still to send, or an error.
    /// </summary>
    [DataContract]
    public struct FilterActivePackagesOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PackageInfo[] _ReturnValue_;


    } 
}
