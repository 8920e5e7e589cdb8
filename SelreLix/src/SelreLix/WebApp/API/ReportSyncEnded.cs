/*
 * Request and reply data contracts for reporting that a sync has ended. The request sends the
 * sync's long ID, an error message string and the counts of bytes pushed and pulled.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReportSyncEndedInputParameters
    { 
        [DataMember]
        public long syncID;

        [DataMember]
        public string errorMessage;

        [DataMember]
        public long bytesPushed;

        [DataMember]
        public long bytesPulled;


    } 

    /// <summary>
    /// The reply carries only the error record.
    /// </summary>
    [DataContract]
    public struct ReportSyncEndedOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
