using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming a publish by its time and the regions to size.
    /// </summary>
    [DataContract]
    public struct GetPublishedDataSizeInputParameters
    { 
        [DataMember]
        public System.DateTime publishTime;

        [DataMember]
        public string[] selectedRegions;


    } 
}
