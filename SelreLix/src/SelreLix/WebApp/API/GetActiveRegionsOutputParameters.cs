using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the active region GUIDs, or an error.
    /// </summary>
    [DataContract]
    public struct GetActiveRegionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string[] _ReturnValue_;


    } 
}
