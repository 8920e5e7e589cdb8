using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the regions a publish must contain.
    /// </summary>
    [DataContract]
    public struct GetPublishedTimesInputParameters
    { 
        [DataMember]
        public string[] requiredRegions;


    } 
}
