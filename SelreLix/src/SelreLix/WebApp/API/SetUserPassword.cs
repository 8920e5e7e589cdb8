/*
 * Request and reply data contracts for setting a user's password. The user is named by a GUID
 * string, and the reply carries only an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetUserPasswordInputParameters
    { 
        [DataMember]
        public string userGUID;

        [DataMember]
        public string password;


    } 

    [DataContract]
    public struct SetUserPasswordOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
