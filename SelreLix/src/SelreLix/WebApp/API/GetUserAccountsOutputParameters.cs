using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the matching user configs, or an error.
    /// </summary>
    [DataContract]
    public struct GetUserAccountsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbUserConfig[] _ReturnValue_;


    } 
}
