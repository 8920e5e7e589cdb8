using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply carrying the session's out parameters, or an error.
    /// </summary>
    [DataContract]
    public struct GetSessionInfoOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string userGUID;

        [DataMember]
        public string comments;

        [DataMember]
        public System.DateTime lastActiveTime;

        [DataMember]
        public System.DateTime? completedTime;


    } 
}
