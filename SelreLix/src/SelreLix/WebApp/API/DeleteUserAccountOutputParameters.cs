using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply telling whether the account was deleted, or an error.
    /// </summary>
    [DataContract]
    public struct DeleteUserAccountOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public bool _ReturnValue_;


    } 
}
