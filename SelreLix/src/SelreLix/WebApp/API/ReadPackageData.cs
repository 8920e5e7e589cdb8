/*
 * Request and reply data contracts for reading part of a package's data. The package is named by
 * its GUID, and the part by an int offset and an int count.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReadPackageDataInputParameters
    { 
        [DataMember]
        public System.Guid packageID;

        [DataMember]
        public int offset;

        [DataMember]
        public int count;


    } 

    /// <summary>
    /// The reply returns the bytes read as a byte array, next to the error record.
    /// </summary>
    [DataContract]
    public struct ReadPackageDataOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public byte[] _ReturnValue_;


    } 
}
