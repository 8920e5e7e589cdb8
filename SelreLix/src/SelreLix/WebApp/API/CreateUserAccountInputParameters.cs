using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request carrying the new user config and its initial password.
    /// </summary>
    [DataContract]
    public struct CreateUserAccountInputParameters
    { 
        [DataMember]
        public PdbUserConfig newUser;

        [DataMember]
        public string password;


    } 
}
