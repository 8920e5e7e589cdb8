using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the regions of one publish, or an error.
    /// </summary>
    [DataContract]
    public struct GetPublishedRegionListOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string[] _ReturnValue_;


    } 
}
