/*
 * The async input for setting version requirements. It adds a certificate as a byte array next to
 * the requirements.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct SetVersionRequirements2AsyncInputParameters
    { 
        [DataMember]
        public VersionRequirements requirements;

        [DataMember]
        public byte[] cert;


    } 
}
