/*
 * The async version of the signature read input, which holds only the package GUID.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct ReadPackageSignature2AsyncInputParameters
    { 
        [DataMember]
        public System.Guid packageID;


    } 
}
