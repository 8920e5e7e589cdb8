/*
 * A data contract for the start-session reply, which pairs an error record with a long return
 * value.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct StartSessionOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public long _ReturnValue_;


    } 
}
