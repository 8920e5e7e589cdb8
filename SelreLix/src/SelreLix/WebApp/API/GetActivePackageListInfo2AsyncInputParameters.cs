using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same starting package and regions as GetActivePackageListInfoAsync.
    /// </summary>
    [DataContract]
    public struct GetActivePackageListInfo2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid? afterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
