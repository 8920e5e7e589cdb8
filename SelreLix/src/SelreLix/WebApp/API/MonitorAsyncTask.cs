/*
 * Request and reply data contracts for monitoring an asynchronous task. The request names the task
 * by a long ID and sends an operation progress value, and the reply returns one.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct MonitorAsyncTaskInputParameters
    { 
        [DataMember]
        public long taskID;

        [DataMember]
        public PdbDataModel.OperationProgress progress;


    } 

    [DataContract]
    public struct MonitorAsyncTaskOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbDataModel.OperationProgress _ReturnValue_;


    } 
}
