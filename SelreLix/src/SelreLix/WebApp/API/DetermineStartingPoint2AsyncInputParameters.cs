using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same package ID and region list as the non-async request.
    /// </summary>
    [DataContract]
    public struct DetermineStartingPoint2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid latestMasterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
