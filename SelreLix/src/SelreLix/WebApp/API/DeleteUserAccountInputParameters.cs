using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming the user to delete by GUID.
    /// </summary>
    [DataContract]
    public struct DeleteUserAccountInputParameters
    { 
        [DataMember]
        public string userGUID;


    } 
}
