namespace RaldaVo.SiteLicensing
{
	/// <SUMMARY>
	/// LicenseUpdateResponse
	/// This class represents the license response from the license service. 
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///  please refer to the ModLicenseServer docs for more information.
	///  On success CmdData contains the period and the company name.
	///  The TimeInSeconds and result are available in the ValidResponse base class.
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	internal class LicenseUpdateResponse : ValidResponse
	{
		/// <SUMMARY>
		/// Period until license expires
		/// </SUMMARY>
		protected int m_Period;

		/// <SUMMARY>
		/// Company name
		/// </SUMMARY>
		protected string m_CompanyName;

		/// <SUMMARY>
		/// Company Name
		/// </SUMMARY>
		/// <RETURNS> m_CompanyName </RETURNS>
		private string CompanyName
		{
			get
			{
				return m_CompanyName;
			}
		}	//	private string CompanyName

		/// <SUMMARY>
		/// Period
		/// 	GetLicenseExpire
		/// 		This property is GET-ONLY.
		/// </SUMMARY>
		private int Period
		{
			get
			{
				return m_Period;
			}
		}	//	private int Period

		/// <SUMMARY>
		/// LicenseUpdateResponse  (TimeInSec, Result, Period, CompanyName, ErrorCode)
		/// Constructs a new LicenseUpdate Response object based on the
		///  timeInSec, result, period, company name and error code
		/// </SUMMARY>
		/// <PARAM name="TimeInSec"></PARAM>
		/// <PARAM name="Result"></PARAM>
		/// <PARAM name="Period"></PARAM>
		/// <PARAM name="CompanyName"></PARAM>
		/// <PARAM name="ErrorCode"></PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		protected LicenseUpdateResponse(string TimeInSec, bool Result, int Period, string CompanyName, ERROR_CODE ErrorCode) : 
			base(CMD_LICENSE_UPDATE, TimeInSec,  Result, ErrorCode)
		{
			m_CompanyName = CompanyName;
			m_Period = Period;
		}
		
		/// <SUMMARY>
		///   Error
		///    A factory method to generate an Error license update response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <PARAM name="ErrorCode"> Error code passed from previous error</PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static LicenseUpdateResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			// Period 0 and an empty name are placeholders only; BuildCommandStr leaves them out on
			// failure.
			return new LicenseUpdateResponse(TimeInSec, false, 0, "", ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful License Update Response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <PARAM name="Period"> Expiration period </PARAM> 
		/// <PARAM name="CompanyName"> Company Name on the license </PARAM> 
		/// <VALUE> License Update Response</VALUE>
		/// <REMARKS> </REMARKS>
		/// 
		public static LicenseUpdateResponse Success(string TimeInSec, int Period, string CompanyName)
		{
			return new LicenseUpdateResponse(TimeInSec, true, Period, CompanyName, ERROR_CODE.NO_ERROR);
		}
		
		/// <summary>
		/// GetAsString							
		///  implemetation of  base virtual method
		/// </summary>
		/// <returns></returns>
		/// <remarks />
		public override string GetAsString()
		{
			// The period is written before the company name; readers depend on this order.
			return BuildCommandStr(m_Period.ToString(), m_CompanyName);
		}	//	public override string GetAsString()
	}	//	internal class LicenseUpdateResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
