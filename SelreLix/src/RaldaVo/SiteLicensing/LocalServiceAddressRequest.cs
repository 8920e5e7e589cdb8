namespace RaldaVo.SiteLicensing
{

	///  <summary>
	///LocalServiceAddressRequest
	///This is a command sent to the Local License Service, which requests the
	/// 
	///   RaldaVoSiteLicenseServer Host and Port.
	///             Once acquired, that information is used in a subsequent communication.
	///             CmdData will contains the SiteLicense, TimeInSec in base class.
	///  </summary>
	///  <REMARKS></REMARKS>
	internal class LocalServiceAddressRequest: Request
	{
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Params"></PARAM>
		public LocalServiceAddressRequest(string Params) : 
			base(CMD_LOCAL_SERVER_ADDRESS , Params)
		{
		}	//	public LocalServiceAddressRequest(string Params)

	}	//	internal class LocalServiceAddressRequest : Request
}	//	namespace RaldaVo.SiteLicensing
