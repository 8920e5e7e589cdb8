using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming the background task to cancel.
    /// </summary>
    [DataContract]
    public struct CancelAsyncTaskInputParameters
    { 
        [DataMember]
        public long taskID;


    } 
}
