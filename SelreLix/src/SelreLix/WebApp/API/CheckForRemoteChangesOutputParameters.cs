using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply with the changes flag and the out parameter taskID, or an error.
    /// </summary>
    [DataContract]
    public struct CheckForRemoteChangesOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public bool _ReturnValue_;

        [DataMember]
        public long taskID;


    } 
}
