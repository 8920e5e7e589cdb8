using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request for one block of a published table at a byte position.
    /// </summary>
    [DataContract]
    public struct GetPublishedDataInputParameters
    { 
        [DataMember]
        public System.DateTime publishTime;

        [DataMember]
        public string regionGUID;

        [DataMember]
        public string tableName;

        [DataMember]
        public long position;


    } 
}
