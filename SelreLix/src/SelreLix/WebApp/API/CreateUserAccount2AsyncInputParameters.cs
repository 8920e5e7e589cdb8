using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request carrying the new user config, with external logins, and its initial password.
    /// </summary>
    [DataContract]
    public struct CreateUserAccount2AsyncInputParameters
    { 
        [DataMember]
        public PdbUserConfig2 newUser;

        [DataMember]
        public string password;


    } 
}
