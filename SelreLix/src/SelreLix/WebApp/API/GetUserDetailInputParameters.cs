using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming a user by GUID.
    /// </summary>
    [DataContract]
    public struct GetUserDetailInputParameters
    { 
        [DataMember]
        public string userGUID;


    } 
}
