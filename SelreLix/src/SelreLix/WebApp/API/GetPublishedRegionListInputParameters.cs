using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming a publish by its time.
    /// </summary>
    [DataContract]
    public struct GetPublishedRegionListInputParameters
    { 
        [DataMember]
        public System.DateTime publishTime;


    } 
}
