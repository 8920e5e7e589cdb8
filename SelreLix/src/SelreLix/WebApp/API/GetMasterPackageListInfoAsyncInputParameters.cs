using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the starting package and the regions to total.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageListInfoAsyncInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
