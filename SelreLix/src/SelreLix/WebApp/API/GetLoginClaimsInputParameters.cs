using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request carrying the user name and password to check.
    /// </summary>
    [DataContract]
    public struct GetLoginClaimsInputParameters
    { 
        [DataMember]
        public string userName;

        [DataMember]
        public string password;


    } 
}
