using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// The input for publishing regions. It sends a robot password, a destination string and the
    /// names of the regions as a string array.
    /// </summary>
    [DataContract]
    public struct PublishRegionsInputParameters
    { 
        [DataMember]
        public string robotPassword;

        [DataMember]
        public string destination;

        [DataMember]
        public string[] regionList;


    } 

    /// <summary>
    /// The reply holds only the error record, because publishing returns no value.
    /// </summary>
    [DataContract]
    public struct PublishRegionsOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;


    } 
}
