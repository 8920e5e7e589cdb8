using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the times of the matching publishes, or an error.
    /// </summary>
    [DataContract]
    public struct GetPublishedTimesOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public System.DateTime[] _ReturnValue_;


    } 
}
