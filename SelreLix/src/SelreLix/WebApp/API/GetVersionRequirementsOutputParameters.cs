/*
 * A data contract for a web API reply that pairs an error record with a version requirements
 * value.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct GetVersionRequirementsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public VersionRequirements _ReturnValue_;


    } 
}
