/*
 * A data contract for the test-connection reply, which holds only an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct TestConnectionOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
