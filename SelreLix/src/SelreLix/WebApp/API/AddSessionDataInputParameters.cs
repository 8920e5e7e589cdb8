using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request adding one package slice to an upload session.
    /// </summary>
    [DataContract]
    public struct AddSessionDataInputParameters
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
