/*
 * Request and reply data contracts for setting the robot password string. The reply carries only
 * an error record.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetRobotPasswordInputParameters
    { 
        [DataMember]
        public string robotPassword;


    } 

    [DataContract]
    public struct SetRobotPasswordOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
