/*
 * Request and reply data contracts for setting the database configuration from a single admin
 * options object. The reply carries only an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetDatabaseConfigurationInputParameters
    { 
        [DataMember]
        public PdbLoginCommon.PdbAdminOptions dbConfig;


    } 

    [DataContract]
    public struct SetDatabaseConfigurationOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
