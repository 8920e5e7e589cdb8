namespace RaldaVo.SiteLicensing
{
	/// <summary>
	/// LocalServiceAddressResponse
	/// This class represents the response to a get site address request from the RaldaVo client.
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///  No Extra parameters are exchanged. 
	///  CmdData contains Host and Port, tab separated.
	///  The TimeInSeconds and result are available in the ValidResponse base class.
	/// </summary>
	internal class LocalServiceAddressResponse : ValidResponse
	{
		/// <summary> Host </summary>
		protected string m_ServerAddress;

		/// <summary> Port </summary>
		protected int    m_Port;

		/// <SUMMARY>
		///  LocalServiceAddressResponse ()
		///  Constructs a new LocalServiceAddressResponse object
		/// </SUMMARY>
		/// <PARAM name="TimeInSec">Time in Seconds</PARAM>
		/// <PARAM name="Result">Preceding Result</PARAM>
		/// <PARAM name="Address">Host name or IP address</PARAM>
		/// <PARAM name="Port">Port of Location Service</PARAM>
		/// <PARAM name="ErrorCode">Server Side Error</PARAM>
		/// <remarks />
		/// 
		protected LocalServiceAddressResponse(string TimeInSec, bool Result, 
			string Address, int Port, ERROR_CODE ErrorCode) : 
			base(CMD_LOCAL_SERVER_ADDRESS, TimeInSec,  Result, ErrorCode)
		{
			m_ServerAddress = Address;
			m_Port = Port;
		}
		
		/// <SUMMARY>
		///  Error
		///    A factory method to generate an Error Server Address Response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds
		/// </PARAM> 
		/// <PARAM name="ErrorCode"> Server Side Error </PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static LocalServiceAddressResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			// An error carries an empty host and port 0, but BuildCommandStr leaves both out on
			// failure.
			return new LocalServiceAddressResponse(TimeInSec, false, "", 0, ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful Server Address Response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <PARAM name="Address"> Host Name or IP Address  </PARAM> 
		/// <PARAM name="Port"> Port Number of Location Service </PARAM> 
		/// <VALUE> Server Address Response</VALUE>
		/// <REMARKS> Port may be zero if not available </REMARKS>
		/// 
		public static LocalServiceAddressResponse Success(string TimeInSec, string Address, int Port)
		{
			return new LocalServiceAddressResponse(TimeInSec, true, Address, Port, ERROR_CODE.NO_ERROR);
		}

		/// <summary>
		/// GetAsString						
		///		Overrides Base</summary>
		/// <returns>A tab separated string of text</returns>
		public override string GetAsString()
		{
			// On success the text is "LSA" followed by the time, a tab, "O", a tab, "000", and
			// then the host and port, each after a tab.
			return BuildCommandStr(m_ServerAddress, m_Port.ToString() );
		}	//	public override string GetAsString()

	}	//	internal class LocalServiceAddressResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
