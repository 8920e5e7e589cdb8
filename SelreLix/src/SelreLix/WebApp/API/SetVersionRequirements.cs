/*
 * Request and reply data contracts for setting version requirements from one requirements value.
 * The reply carries only an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetVersionRequirementsInputParameters
    { 
        [DataMember]
        public VersionRequirements requirements;


    } 

    [DataContract]
    public struct SetVersionRequirementsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
