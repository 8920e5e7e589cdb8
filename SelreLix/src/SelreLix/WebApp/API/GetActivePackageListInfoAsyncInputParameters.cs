using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the starting package and the caller's regions.
    /// </summary>
    [DataContract]
    public struct GetActivePackageListInfoAsyncInputParameters
    { 
        [DataMember]
        public System.Guid? afterPackageID;

        [DataMember]
        public string[] selectedRegions;


    } 
}
