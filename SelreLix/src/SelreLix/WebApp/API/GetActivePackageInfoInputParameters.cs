using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request with the package after which active packages are listed; null lists from the start.
    /// </summary>
    [DataContract]
    public struct GetActivePackageInfoInputParameters
    { 
        [DataMember]
        public System.Guid? afterPackageID;


    } 
}
