/*
 * Serialized reply of the extended database-info call, a superset of GetDatabaseInfo's reply. No
 * DataMember sets Order, so DataContractSerializer writes the members alphabetically, not in
 * declaration order.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply carrying the eight out parameters, or an error.
    /// </summary>
    [DataContract]
    public struct GetDatabaseInfo2OutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public System.Guid databaseID;

        [DataMember]
        public System.Guid dataSetID;

        [DataMember]
        public string publicKey;

        [DataMember]
        public string synchGuid;

        /// <summary>
        /// These five strings are what GetDatabaseInfo's reply lacks.
        /// </summary>
        [DataMember]
        public string serverSyncLookupKey;

        [DataMember]
        public string serverSyncRegionLookupKey;

        [DataMember]
        public string lockdownSyncFlag;

        [DataMember]
        public string dbIdent;


    } 
}
