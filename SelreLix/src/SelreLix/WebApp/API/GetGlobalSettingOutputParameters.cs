using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the setting's value, or an error.
    /// </summary>
    [DataContract]
    public struct GetGlobalSettingOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string _ReturnValue_;


    } 
}
