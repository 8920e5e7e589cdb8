/*
 * Declares a WCF service contract for site licensing, in which three SOAP operations carry command
 * data as raw byte arrays and one exchanges plain strings. Each operation's Action URI sits under
 * the contract namespace, so a client's contract has to use the same URIs.
 */
using System.ServiceModel;


namespace RaldaVo.SiteLicensing
{
    [ServiceContract(Namespace = "http://www.licensing-service.example/licensing/")]
    internal interface ISiteLicensingService
    {
        /// <summary>
        /// Unlike the other byte-array operations, this one also takes a second byte array.
        /// </summary>
        [OperationContract(Action = "http://www.licensing-service.example/licensing/SiteLicenseLocal")]
        byte[] SiteLicenseLocal(byte[] CommandData, byte[] ExtraCmdData);

        [OperationContract(Action = "http://www.licensing-service.example/licensing/SiteLicense")]
        byte[] SiteLicense(byte[] CommandData);

        [OperationContract(Action = "http://www.licensing-service.example/licensing/CheckConnection")]
        byte[] CheckConnection(byte[] CommandData);

        [OperationContract(Action = "http://www.licensing-service.example/licensing/Test")]
        string Test(string Request);
    }
}
