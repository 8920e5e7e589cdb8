/*
 * Request and reply data contracts for restoring a user account. The account is named by a GUID
 * passed as a string, and the reply returns a bool.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct RestoreUserAccountInputParameters
    { 
        [DataMember]
        public string userGUID;


    } 

    [DataContract]
    public struct RestoreUserAccountOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public bool _ReturnValue_;


    } 
}
