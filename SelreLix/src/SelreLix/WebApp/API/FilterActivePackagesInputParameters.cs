using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the caller's active packages and the latest master package both sides share.
    /// </summary>
    [DataContract]
    public struct FilterActivePackagesInputParameters
    { 
        [DataMember]
        public PackageInfo[] activePackages;

        [DataMember]
        public System.Guid latestCommonMasterPackageID;


    } 
}
