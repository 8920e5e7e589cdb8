using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the caller's active claims, or an error.
    /// </summary>
    [DataContract]
    public struct GetActiveClaimsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbLoginCommon.PdbUserManagement.PdbClaims _ReturnValue_;


    } 
}
