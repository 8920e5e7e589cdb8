using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Starting package and regions, plus the highest apply order to total.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageListInfo2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;

        [DataMember]
        public long maxMasterApplyOrder;


    } 
}
