using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with an optional region filter for the user list.
    /// </summary>
    [DataContract]
    public struct GetUserInfoListInputParameters
    { 
        [DataMember]
        public string regionGUID;


    } 
}
