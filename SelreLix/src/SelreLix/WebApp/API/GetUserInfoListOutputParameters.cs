/*
 * A data contract for a web API reply that holds an error record and an array of user information
 * records.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// This is a struct, so an unset array member is null, not empty.
    /// </summary>
    [DataContract]
    public struct GetUserInfoListOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbSyncClientLib.PdbUserInfo[] _ReturnValue_;


    } 
}
