namespace RaldaVo.SiteLicensing
{
	using System;
	using System.Reflection;
	using System.ServiceModel;
	using System.Text;
	using log4net;

	/// <SUMMARY>
	/// PdbSiteLicenseHandler
	/// Base of the site licence relays. HandleRawRequest reads one request of the licensing
	/// protocol and answers it: LSA with the address of the licence service, FTL and LUP by
	/// forwarding them to that service once the site licence in the request is the one stored
	/// here, anything else with INV.
	/// </SUMMARY>
	/// <REMARKS>
	/// No cipher is applied for the Encrypt flag of the responses, nor to requests: requests are
	/// read and responses written as their plain ASCII text.
	/// </REMARKS>
	internal abstract class PdbSiteLicenseHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <SUMMARY>
		/// The licence service endpoint (ISiteLicensingService over BasicHttpBinding), an absolute
		/// http or https URL. LSA answers its host and port.
		/// </SUMMARY>
		public abstract string ServiceAddress { get; }

		/// <SUMMARY> Whether the user name and password are a valid account </SUMMARY>
		public abstract bool IsAccountValid(string userName, string password);

		/// <SUMMARY> Whether this handler is the master at RaldaVo </SUMMARY>
		public abstract bool IsMasterAtRaldaVo();

		/// <SUMMARY> The site key of this site </SUMMARY>
		public abstract string ReadSiteKey();

		/// <SUMMARY> The site licence of this site, or null when none is stored </SUMMARY>
		public abstract PdbLicenseSerialNumber ReadSiteLicense();

		/// <SUMMARY>
		/// HandleRawRequest
		///   Answers the request in data[offset .. offset + count) and returns the response bytes.
		/// </SUMMARY>
		/// <PARAM name="ip">Address of the client, for the log</PARAM>
		public byte[] HandleRawRequest(string ip, byte[] data, int offset, int count)
		{
			OLocalLicensingStatistics.Instance.RequestReceived();
			// The three-letter code is glued to the first of the tab separated fields.
			string text = Encoding.ASCII.GetString(data, offset, count);
			string code = text.Length < 3 ? text : text.Substring(0, 3);
			Request request;
			try {
				request = LicenseCmdFactory.GetRequest(code, text.Substring(code.Length));
			} catch (ArgumentException) {
				log.InfoFormat("Site licence request from {0} not understood (code \"{1}\")", ip, code);
				OLocalLicensingStatistics.Instance.Error();
				return new InvalidResponse().GetBytes();
			}
			log.InfoFormat("Site licence request {0} from {1}", request.Code, ip);
			return Answer(request).GetBytes();
		}

		private Response Answer(Request request)
		{
			OLocalLicensingStatistics statistics = OLocalLicensingStatistics.Instance;
			Uri address;
			// Every failure on this side, the relay, is answered with SERVER_ERROR_NO_SITE_LICENSE,
			// the only code that names a failure of the local service.
			bool bAddressValid = Uri.TryCreate(ServiceAddress, UriKind.Absolute, out address)
				&& (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps);
			if (request.Code == BaseCommand.CMD_LOCAL_SERVER_ADDRESS) {
				if (!bAddressValid) {
					log.ErrorFormat("No valid licence service address: \"{0}\"", ServiceAddress);
					statistics.Error();
					return LocalServiceAddressResponse.Error(request.TimeInSec, Response.ERROR_CODE.SERVER_ERROR_NO_SITE_LICENSE);
				}
				statistics.Success();
				return LocalServiceAddressResponse.Success(request.TimeInSec, address.Host, address.Port);
			}

			// FTL or LUP: only requests for the site licence stored here are forwarded.
			PdbLicenseSerialNumber license;
			try {
				license = ReadSiteLicense();
			} catch (Exception) {
				// ReadSiteLicense has logged it.
				license = null;
			}
			if (license == null) {
				statistics.Error();
				return ErrorResponse(request, Response.ERROR_CODE.SERVER_ERROR_NO_SITE_LICENSE);
			}
			if (!string.Equals(license.ToString(), request.SiteLicense, StringComparison.Ordinal)) {
				log.InfoFormat("Site licence request {0} for another site licence refused", request.Code);
				statistics.LoginFailed();
				return ErrorResponse(request, Response.ERROR_CODE.INVALID_SITE_LICENSE);
			}
			if (!bAddressValid) {
				log.ErrorFormat("No valid licence service address: \"{0}\"", ServiceAddress);
				statistics.Error();
				return ErrorResponse(request, Response.ERROR_CODE.SERVER_ERROR_NO_SITE_LICENSE);
			}
			byte[] answer;
			try {
				answer = CallService(address, request.GetBytes());
			} catch (Exception x) when (x is CommunicationException || x is TimeoutException) {
				log.Error("The licence service at " + ServiceAddress + " did not answer", x);
				answer = null;
			}
			if (answer == null) {
				statistics.Error();
				return ErrorResponse(request, Response.ERROR_CODE.SERVER_ERROR_NO_SITE_LICENSE);
			}
			statistics.Success();
			// The answer of the licence service goes back to the client as it came.
			return new PassThroughResponse(answer);
		}

		/// <SUMMARY> The failed answer of the same kind as the request (FTL or LUP) </SUMMARY>
		private static Response ErrorResponse(Request request, Response.ERROR_CODE errorCode)
		{
			if (request.Code == BaseCommand.CMD_FIRST_TIME_LICENSE)
				return FirstTimeLicenseResponse.Error(request.TimeInSec, errorCode);
			return LicenseUpdateResponse.Error(request.TimeInSec, errorCode);
		}

		/// <SUMMARY> Sends the command to the licence service and returns its answer </SUMMARY>
		private static byte[] CallService(Uri address, byte[] command)
		{
			var binding = new BasicHttpBinding(address.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
			var factory = new ChannelFactory<ISiteLicensingService>(binding, new EndpointAddress(address));
			try {
				ISiteLicensingService channel = factory.CreateChannel();
				byte[] answer = channel.SiteLicense(command);
				((IClientChannel)channel).Close();
				factory.Close();
				return answer;
			} catch {
				factory.Abort();
				throw;
			}
		}
	}	//	internal abstract class PdbSiteLicenseHandler
}	//	namespace RaldaVo.SiteLicensing
