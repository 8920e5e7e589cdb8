using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming an upload session.
    /// </summary>
    [DataContract]
    public struct GetSessionInfoInputParameters
    { 
        [DataMember]
        public long sessionID;


    } 
}
