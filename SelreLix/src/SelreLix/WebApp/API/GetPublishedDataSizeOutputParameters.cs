using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply with the total size and the out parameter blockSize, or an error.
    /// </summary>
    [DataContract]
    public struct GetPublishedDataSizeOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public long _ReturnValue_;

        [DataMember]
        public int blockSize;


    } 
}
