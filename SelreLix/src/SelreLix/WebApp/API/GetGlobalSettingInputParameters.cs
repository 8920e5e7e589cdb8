using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming one global setting.
    /// </summary>
    [DataContract]
    public struct GetGlobalSettingInputParameters
    { 
        [DataMember]
        public string name;


    } 
}
