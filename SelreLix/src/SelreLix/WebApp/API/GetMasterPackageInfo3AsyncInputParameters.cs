using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Starting package and regions, plus the highest apply order to list (0 for no limit).
    /// </summary>
    [DataContract]
    public struct GetMasterPackageInfo3AsyncInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;

        [DataMember]
        public long maxMasterApplyOrder;


    } 
}
