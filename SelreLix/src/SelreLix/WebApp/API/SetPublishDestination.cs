/*
 * Request and reply data contracts for setting the publish destination string. The reply carries
 * only an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetPublishDestinationInputParameters
    { 
        [DataMember]
        public string destination;


    } 

    [DataContract]
    public struct SetPublishDestinationOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
