using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same user GUID as the non-async request.
    /// </summary>
    [DataContract]
    public struct GetUserDetail2AsyncInputParameters
    { 
        [DataMember]
        public string userGUID;


    } 
}
