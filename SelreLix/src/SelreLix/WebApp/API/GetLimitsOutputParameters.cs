using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the service limits, or an error.
    /// </summary>
    [DataContract]
    public struct GetLimitsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbSyncLimits _ReturnValue_;


    } 
}
