using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the publish destination, or an error.
    /// </summary>
    [DataContract]
    public struct GetPublishDestinationOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string _ReturnValue_;


    } 
}
