using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same session ID as the non-async request.
    /// </summary>
    [DataContract]
    public struct FinalizeSession2AsyncInputParameters
    { 
        [DataMember]
        public long sessionID;


    } 
}
