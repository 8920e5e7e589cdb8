using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the master package to start from, or an error.
    /// </summary>
    [DataContract]
    public struct DetermineStartingPointOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public System.Guid _ReturnValue_;


    } 
}
