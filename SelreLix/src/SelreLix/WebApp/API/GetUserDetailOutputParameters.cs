using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning one user config, or an error.
    /// </summary>
    [DataContract]
    public struct GetUserDetailOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbUserConfig _ReturnValue_;


    } 
}
