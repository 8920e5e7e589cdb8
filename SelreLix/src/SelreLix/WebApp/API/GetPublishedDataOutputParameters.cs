using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning one block of published data, or an error.
    /// </summary>
    [DataContract]
    public struct GetPublishedDataOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public byte[] _ReturnValue_;


    } 
}
