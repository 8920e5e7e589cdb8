using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the session IDs, or an error.
    /// </summary>
    [DataContract]
    public struct GetSessionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public long[] _ReturnValue_;


    } 
}
