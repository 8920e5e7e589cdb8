/*
 * The async version of the package data read input, with the same GUID, offset and count members.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReadPackageData2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid packageID;

        [DataMember]
        public int offset;

        [DataMember]
        public int count;


    } 
}
