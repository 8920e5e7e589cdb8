using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request listing package IDs to look up, and whether master packages are checked too.
    /// </summary>
    [DataContract]
    public struct FindExistingPackagesAsyncInputParameters
    { 
        [DataMember]
        public System.Guid[] checkPackages;

        [DataMember]
        public bool bCheckMasterPackages;


    } 
}
