/*
 * A data contract for a web API reply that carries an error record and a string result.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct GetVersionUsageReportOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string _ReturnValue_;


    } 
}
