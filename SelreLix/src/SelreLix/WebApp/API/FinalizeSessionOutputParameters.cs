using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply whose long return value is the background task ID, or an error.
    /// </summary>
    [DataContract]
    public struct FinalizeSessionOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public long _ReturnValue_;


    } 
}
