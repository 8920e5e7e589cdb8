using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the regions a publish must contain; null or "*" accepts all.
    /// </summary>
    [DataContract]
    public struct GetPublishInfoAsyncInputParameters
    { 
        [DataMember]
        public string[] requiredRegions;


    } 
}
