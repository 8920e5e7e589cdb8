namespace RaldaVo.SiteLicensing
{
	/// <SUMMARY>
	/// SiteLicenseResponse
	/// This class represents the response to a get site license request from the RaldaVo client.
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///  No Extra parameters are exchanged. 
	///  CmdData contains Site License.
	///  The TimeInSeconds and result are available in the ValidResponse base class.
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>
	internal class SiteLicenseResponse : ValidResponse
	{
		/// <SUMMARY> Site License value </SUMMARY>
		protected string m_SiteLicense;

		/// <SUMMARY>
		///  SiteLicenseResponse ()
		///  Constructs a new SiteLicenseResponse object
		/// </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds</PARAM>
		/// <PARAM name="Result">Request Processing Result</PARAM>
		/// <PARAM name="SiteLicense">Site license value</PARAM>
		/// <PARAM name="ErrorCode">Error code on failed result</PARAM>
		/// <remarks />
		/// 
		/// 
		protected SiteLicenseResponse(string TimeInSec, bool Result, string SiteLicense, ERROR_CODE ErrorCode) : 
			base(CMD_GET_SITE_LICENSE, TimeInSec,  Result, ErrorCode)
		{
			m_SiteLicense = SiteLicense;
		}
		
		/// <SUMMARY>
		///  Error
		///    A factory method to generate an Error site license response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds
		/// </PARAM> 
		/// <PARAM name="ErrorCode"> Request Processing Error </PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static SiteLicenseResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			// The empty site license is never written, because failure responses send no extra
			// parameters.
			return new SiteLicenseResponse(TimeInSec, false, "", ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful Site License Response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <PARAM name="SiteLicense"> Site License value </PARAM> 
		/// <VALUE> Site License Response</VALUE>
		/// <REMARKS> </REMARKS>
		/// 
		public static SiteLicenseResponse Success(string TimeInSec, string SiteLicense)
		{
			return new SiteLicenseResponse(TimeInSec, true, SiteLicense, ERROR_CODE.NO_ERROR);
		}

		/// <summary>
		/// GetAsString							
		///  implemetation of  base virtual method
		/// </summary>
		/// <returns></returns>
		/// <remarks />
		public override string GetAsString()
		{
			// On success the site license is the single field after the error code.
			return BuildCommandStr(m_SiteLicense);
			
		}	//	public override string GetAsString()

	}	//	internal class SiteLicenseResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
