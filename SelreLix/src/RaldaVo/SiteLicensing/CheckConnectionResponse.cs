namespace RaldaVo.SiteLicensing
{
	/// <SUMMARY>
	/// CheckConnectionResponse
	/// This class represents the checkconnectionresponse from the license service. 
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///  please refer to the ModLicenseServer docs for more information.
	///  No Extra parameters are exchanged. 
	///  CmdData is empty.  
	///  The TimeInSeconds and result are available in the ValidResponse base class.
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>
	
	internal class CheckConnectionResponse : ValidResponse
	{
		/// <SUMMARY>
		/// CheckConnectionResponse (TimeInSec, Result, ErrorCode)
		///
		/// Constructs a new CheckConnection  Response object based on the
		///  timeInSec, result and error code
		/// </SUMMARY>
		/// <PARAM name="TimeInSec"></PARAM>
		/// <PARAM name="Result"></PARAM>
		/// <PARAM name="ErrorCode"></PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		protected CheckConnectionResponse(string TimeInSec, bool Result, ERROR_CODE ErrorCode) : 
			base(CMD_CHECK_CONNECTION, TimeInSec, Result, ErrorCode)
		{
		}

		/// <SUMMARY>
		/// CheckConnectionResponse  (Params)
		///
		/// Constructs a new CheckConnection object from a string
		/// </SUMMARY>
		/// <PARAM name="Params">Parameters</PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public CheckConnectionResponse(string Params) : base(CMD_CHECK_CONNECTION, Params)
		{
		}
		
		/// <SUMMARY>
		///  Error
		///    A factory method to generate an Error check connection response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds
		/// </PARAM> 
		/// <PARAM name="ErrorCode"> Request Processing Error </PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static CheckConnectionResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			// Check-connection responses never carry data after the error code.
			return new CheckConnectionResponse(TimeInSec, false, ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful  connection check response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <VALUE> Check Connection Response</VALUE>
		/// <REMARKS> </REMARKS>
		/// 
		public static CheckConnectionResponse Success(string TimeInSec)
		{
			return new CheckConnectionResponse(TimeInSec, true, ERROR_CODE.NO_ERROR);
		}
		
		/// <SUMMARY>
		/// GetAsString							
		///  implemetation of  base virtual method
		/// </SUMMARY>
		/// <returns></returns>
		/// <remarks />
		public override string GetAsString()
		{
			// With no parameters, only the code, time, flag and padded error code are written.
			return BuildCommandStr();
			
		}	//	public override string GetAsString()
	}	//	internal class CheckConnectionResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
