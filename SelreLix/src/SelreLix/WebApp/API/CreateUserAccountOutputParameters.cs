using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the created user config, or an error.
    /// </summary>
    [DataContract]
    public struct CreateUserAccountOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbUserConfig _ReturnValue_;


    } 
}
