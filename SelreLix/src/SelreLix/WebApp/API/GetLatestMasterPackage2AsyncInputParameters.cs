using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Same region list as the non-async request.
    /// </summary>
    [DataContract]
    public struct GetLatestMasterPackage2AsyncInputParameters
    { 
        [DataMember]
        public string[] selectedRegions;


    } 
}
