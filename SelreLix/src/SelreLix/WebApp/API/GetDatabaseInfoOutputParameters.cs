using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply carrying the three out parameters, or an error.
    /// </summary>
    [DataContract]
    public struct GetDatabaseInfoOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public System.Guid databaseID;

        [DataMember]
        public System.Guid dataSetID;

        [DataMember]
        public string publicKey;


    } 
}
