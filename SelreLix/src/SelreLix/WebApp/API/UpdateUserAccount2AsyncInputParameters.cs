/*
 * The async input for updating a user account. It uses the user config 2 type in place of the
 * original user config.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct UpdateUserAccount2AsyncInputParameters
    { 
        [DataMember]
        public string userGUID;

        [DataMember]
        public PdbUserConfig2 updatedUser;

        [DataMember]
        public string newPassword;


    } 
}
