/*
 * The input data contract for the async site license request call, which carries raw request
 * bytes.
 */
using System.Runtime.Serialization;

namespace SelreLix.WebApp.API
{
    [DataContract]
    public struct HandleSiteLicenseRequestAsyncInputParameters
    { 
        [DataMember]
        public byte[] reqData;


    } 
}
