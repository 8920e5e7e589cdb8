/*
 * Request and reply data contracts for updating a user account. The request names the user by a
 * GUID string and sends the updated user config and a new password.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct UpdateUserAccountInputParameters
    { 
        [DataMember]
        public string userGUID;

        [DataMember]
        public PdbUserConfig updatedUser;

        [DataMember]
        public string newPassword;


    } 

    [DataContract]
    public struct UpdateUserAccountOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        /// <summary>
        /// The reply returns a user config of the same type that the request sends.
        /// </summary>
        [DataMember]
        public PdbUserConfig _ReturnValue_;


    } 
}
