using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the active package list, or an error.
    /// </summary>
    [DataContract]
    public struct GetActivePackageInfoOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PackageInfo[] _ReturnValue_;


    } 
}
