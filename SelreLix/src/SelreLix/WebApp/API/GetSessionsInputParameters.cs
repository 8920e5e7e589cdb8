using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming the user whose sessions are listed.
    /// </summary>
    [DataContract]
    public struct GetSessionsInputParameters
    { 
        [DataMember]
        public string userGUID;


    } 
}
