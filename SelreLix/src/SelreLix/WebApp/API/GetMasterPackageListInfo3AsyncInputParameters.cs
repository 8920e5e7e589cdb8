using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same starting package, regions and apply order limit as the 2 variant.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageListInfo3AsyncInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;

        [DataMember]
        public long maxMasterApplyOrder;


    } 
}
