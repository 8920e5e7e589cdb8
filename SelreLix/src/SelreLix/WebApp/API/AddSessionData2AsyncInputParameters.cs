using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same session, order, data, position and signature shape as the non-async request.
    /// </summary>
    [DataContract]
    public struct AddSessionData2AsyncInputParameters
    { 
        [DataMember]
        public long sessionID;

        [DataMember]
        public int applyOrder;

        [DataMember]
        public byte[] data;

        [DataMember]
        public int packagePosition;

        [DataMember]
        public string signature;


    } 
}
