using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the latest master package known to the caller and its regions.
    /// </summary>
    [DataContract]
    public struct DetermineStartingPointInputParameters
    { 
        [DataMember]
        public System.Guid latestMasterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
