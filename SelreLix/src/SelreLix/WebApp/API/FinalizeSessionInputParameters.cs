using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming the upload session to finalize.
    /// </summary>
    [DataContract]
    public struct FinalizeSessionInputParameters
    { 
        [DataMember]
        public long sessionID;


    } 
}
