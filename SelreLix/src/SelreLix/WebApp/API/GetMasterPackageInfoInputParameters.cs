using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the package after which master packages are listed, and the regions.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageInfoInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
