using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the regions whose latest master package is wanted.
    /// </summary>
    [DataContract]
    public struct GetLatestMasterPackageInputParameters
    { 
        [DataMember]
        public string[] selectedRegions;


    } 
}
