/*
 * The async version of the sync-started input. It adds an SQL engine version string and an OS user
 * name to the original three members.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReportSyncStarted2AsyncInputParameters
    { 
        [DataMember]
        public string mainAppVersion;

        [DataMember]
        public string syncClientVersion;

        [DataMember]
        public string[] selectedRegions;

        [DataMember]
        public string sqlEngineVersion;

        [DataMember]
        public string osUser;


    } 
}
