namespace RaldaVo.SiteLicensing
{
	/// <SUMMARY>
	/// FirsTimeLicenseResponse
	/// This class represents the firsttimelicenseresponse from the license service. 
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///  please refer to the ModLicenseServer docs for more information.
	///  No Extra parameters are exchanged. 
	///  CmdData is empty.
	///  The TimeInSeconds and result are available in the ValidResponse base class.
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	internal class FirstTimeLicenseResponse : ValidResponse
	{
		/// <SUMMARY>
		/// FirsTimeLicenseResponse  (TimeInSec, Result, ErrorCode)
		/// Constructs a new FirsTimeLicense Response object based on the
		///  timeInSec, result and error code
		/// </SUMMARY>

		protected FirstTimeLicenseResponse(string TimeInSec, bool Result, ERROR_CODE ErrorCode) : 
			base(CMD_FIRST_TIME_LICENSE, TimeInSec,  Result, ErrorCode)
		{
		}
		
		/// <SUMMARY>
		///  Error
		///    A factory method to generate an Error first time license response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds
		/// </PARAM> 
		/// <PARAM name="ErrorCode"> Error code from request processing </PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static FirstTimeLicenseResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			// No data follows the error code for this response in either case.
			return new FirstTimeLicenseResponse(TimeInSec, false, ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful First time license response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <VALUE> First time license response</VALUE>
		/// <REMARKS> </REMARKS>
		/// 
		public static FirstTimeLicenseResponse Success(string TimeInSec)
		{
			return new FirstTimeLicenseResponse(TimeInSec, true, ERROR_CODE.NO_ERROR);
		}
		
		/// <SUMMARY>
		/// GetAsString							
		///  implemetation of  base virtual method
		/// </SUMMARY>
		/// <REMARKS />
		/// 
		public override string GetAsString()
		{
			// With no parameters, the success form ends after "\tO\t000".
			return BuildCommandStr();
			
		}	// public override string GetAsString()
		
	}	//	internal class FirstTimeLicenseResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
