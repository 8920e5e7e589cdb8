using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning the regions the caller may retrieve, or an error.
    /// </summary>
    [DataContract]
    public struct GetAllowedRetrievalRegionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbDataModel.PdbDataContext.RegionInfo[] _ReturnValue_;


    } 
}
