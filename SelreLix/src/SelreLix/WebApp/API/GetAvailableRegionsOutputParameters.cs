using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Reply returning every region of the database, or an error.
    /// </summary>
    [DataContract]
    public struct GetAvailableRegionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public PdbDataModel.PdbDataContext.RegionInfo[] _ReturnValue_;


    } 
}
