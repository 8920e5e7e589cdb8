using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Request naming the global and local settings to read.
    /// </summary>
    [DataContract]
    public struct GetDatabaseConfiguration2AsyncInputParameters
    { 
        [DataMember]
        public string[] globalValues;

        [DataMember]
        public string[] localValues;


    } 
}
