using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same starting package and regions as the non-async request.
    /// </summary>
    [DataContract]
    public struct GetMasterPackageInfo2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid afterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
