/*
 * Request and reply data contracts for reading a package's signature. The package is named by its
 * GUID, and the signature comes back as a string.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReadPackageSignatureInputParameters
    { 
        [DataMember]
        public System.Guid packageID;


    } 

    [DataContract]
    public struct ReadPackageSignatureOutputParameters
    { 
        [DataMember]
        public CmnWebAPI.ExceptionInfo _Error;

        [DataMember]
        public string _ReturnValue_;


    } 
}
