using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with an optional search term for user accounts.
    /// </summary>
    [DataContract]
    public struct GetUserAccountsInputParameters
    { 
        [DataMember]
        public string searchTerm;


    } 
}
