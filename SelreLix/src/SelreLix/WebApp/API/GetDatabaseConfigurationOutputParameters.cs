using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the database's admin options, or an error.
    /// </summary>
    [DataContract]
    public struct GetDatabaseConfigurationOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbLoginCommon.PdbAdminOptions _ReturnValue_;


    } 
}
