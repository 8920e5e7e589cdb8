/*
 * The async input for database configuration, which sends global and local settings as arrays of
 * string key-value pairs. Because these are arrays, nothing here stops the same key from appearing
 * twice.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetDatabaseConfiguration2AsyncInputParameters
    { 
        [DataMember]
        public System.Collections.Generic.KeyValuePair<string, string>[] globalValues;

        [DataMember]
        public System.Collections.Generic.KeyValuePair<string, string>[] localValues;


    } 
}
