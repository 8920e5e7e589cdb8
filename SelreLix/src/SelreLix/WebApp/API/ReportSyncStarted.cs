/*
 * Request and reply data contracts for reporting that a sync has started. The request sends the
 * version strings and the selected regions.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReportSyncStartedInputParameters
    { 
        [DataMember]
        public string mainAppVersion;

        [DataMember]
        public string syncClientVersion;

        [DataMember]
        public string[] selectedRegions;


    } 

    /// <summary>
    /// The long value returned here has the same type as the syncID member of the sync-ended
    /// request.
    /// </summary>
    [DataContract]
    public struct ReportSyncStartedOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public long _ReturnValue_;


    } 
}
