using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same search term as the non-async request.
    /// </summary>
    [DataContract]
    public struct GetUserAccounts2AsyncInputParameters
    { 
        [DataMember]
        public string searchTerm;


    } 
}
