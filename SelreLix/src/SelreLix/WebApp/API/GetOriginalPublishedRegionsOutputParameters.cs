using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the regions originally published to this database, or an error.
    /// </summary>
    [DataContract]
    public struct GetOriginalPublishedRegionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string[] _ReturnValue_;


    } 
}
