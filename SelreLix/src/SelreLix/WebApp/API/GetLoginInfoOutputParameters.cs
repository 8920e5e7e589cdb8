using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the login information, or an error.
    /// </summary>
    [DataContract]
    public struct GetLoginInfoOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbLoginInfo _ReturnValue_;


    } 
}
