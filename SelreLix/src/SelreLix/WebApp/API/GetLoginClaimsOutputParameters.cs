using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply with the claims, or null and the master connection when the login failed.
    /// </summary>
    [DataContract]
    public struct GetLoginClaimsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbLoginCommon.PdbUserManagement.PdbClaims _ReturnValue_;

        [DataMember]
        public string masterConnection;


    } 
}
