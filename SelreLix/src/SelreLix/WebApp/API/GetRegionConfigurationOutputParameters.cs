using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply carrying the three out parameters, or an error.
    /// </summary>
    [DataContract]
    public struct GetRegionConfigurationOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbDataModel.PdbDataContext.RegionInfo[] allowedRetrievalRegions;

        [DataMember]
        public PdbLoginCommon.PdbAdminOptions dbConfig;

        [DataMember]
        public string masterName;


    } 
}
