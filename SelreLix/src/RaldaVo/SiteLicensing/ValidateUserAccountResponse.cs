namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// ValidateUserAccountResponse
	///This class represents the response from the license service to the validate user account command. 
	///  The response is identical to the previous version if no extra data, success or fail.
	///   Added extra data in response to validation request from new versions so that a client can determine:
	///     -- Partitions assigned to user
	///     -- changes requests and syncstatistics (e.g. number of successful/failed requests.
	///     -- last request and successful login dates
	///     -- number of different events that were responded to and the number of failures for each.
	///  The reponse may be success in Result and ErrorCode is NO_ERROR, else a failure and ErrorCode tells why
	///   please refer to the ModLicenseServer docs for more information.
	///  CmdData contains the length of the extra data and, when that is above zero, the extra data
	///   encoded as base64.
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	
	internal class ValidateUserAccountResponse : ValidResponse
	{
		/// <SUMMARY>The length (number of char) of the next string, base64 encoding</SUMMARY>
		private int m_ExtraDataLength;
		
		/// <SUMMARY> Base64 encoded string of extra response data</SUMMARY>
		private string m_ExtraResponseData;

		/// <SUMMARY>The length (number of char) of the next string, base64 encoding</SUMMARY>
		public int ExtraDataLength
		{
			get
			{
				return m_ExtraDataLength;
			}
		}	//	public int ExtraDataLength

		/// <SUMMARY>Whether the response carries extra data</SUMMARY>
		public bool bHaveExtraData
		{
			get
			{
				return (m_ExtraDataLength > 0);
			}
		}	//	public bool bHaveExtraData
		
		/// <SUMMARY>
		/// ValidateUserAccountResponse  (TimeInSec, Result, ErrorCode)
		/// Constructs a new ValidateUserAccountResponse object based on the
		///  timeInSec, result and error code
		/// </SUMMARY>
		/// <PARAM name="TimeInSec"></PARAM>
		/// <PARAM name="Result"></PARAM>
		/// <PARAM name="ErrorCode"></PARAM>
		protected ValidateUserAccountResponse(string TimeInSec, bool Result, ERROR_CODE ErrorCode) : 
			base(CMD_VALIDATE_USERACCOUNT, TimeInSec, Result, ErrorCode)
		{
		}		
		
		/// <SUMMARY>
		/// ValidateUserAccountResponse  (Params)
		///
		/// Constructs a new ValidateUserAccountResponse object from a string
		/// </SUMMARY>
		/// <PARAM name="Params">Parameters</PARAM>
		public ValidateUserAccountResponse(string Params) : base(CMD_VALIDATE_USERACCOUNT, Params)
		{
			int iLength;
			// Extra data is taken only when there are at least two extra fields and the first is a
			// positive integer; otherwise the length stays 0.
			if((null != m_ExtraParams)
				&& (m_ExtraParams.Length >= 2)
				&& (Int32.TryParse(m_ExtraParams[0], out iLength))
				&& (iLength > 0))
			{
				m_ExtraDataLength = iLength;
				// SL-630 Validate model update
				// this is a lazy way to avoid full parsing. 
				string extraData = m_ExtraParams[1];
				// If the data is shorter than the declared length it is discarded and the length
				// is reset to 0; if it is longer it is cut down to the declared length.
				if(extraData.Length >= m_ExtraDataLength)
				{
					m_ExtraResponseData = extraData.Substring(0, m_ExtraDataLength);
				}
				else
				{
					m_ExtraDataLength = 0;
				}
			}
		}	//	public ValidateUserAccountResponse(string Params)
		
		/// <SUMMARY>
		///  Error
		///    A factory method to generate an Error validate user account response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds
		/// </PARAM> 
		/// <PARAM name="ErrorCode"> Request Processing Error </PARAM> 
		/// <returns> Error Response </returns>
		/// <remarks>Simple helper method</remarks>
		/// 
		public static ValidateUserAccountResponse Error(string TimeInSec, ERROR_CODE ErrorCode)
		{
			return new ValidateUserAccountResponse(TimeInSec, false, ErrorCode);
		}

		/// <SUMMARY>
		///  Success
		///    A factory method to generate a successful validate user account response
		///  </SUMMARY>
		/// <PARAM name="TimeInSec"> Request Time in Seconds </PARAM> 
		/// <VALUE> Validate user account Response</VALUE>
		/// <REMARKS> </REMARKS>
		/// 
		public static ValidateUserAccountResponse Success(string TimeInSec)
		{
			return new ValidateUserAccountResponse(TimeInSec, true, ERROR_CODE.NO_ERROR);
		}
		
		/// <SUMMARY>attach extra data to response</SUMMARY>
		/// <PARAM name="ExtraData">raw byte array representing response extra data</PARAM>
		public void SetExtraResponseData(byte[] ExtraData)
		{
			// where null is passed in, assume we are clearing the extra data
			// this also means that a user of this class must explicitly call SetExtraResponseData(null)
			// to clear extra data.
			if( null != ExtraData )
			{
				// The stored length is the number of Base64 characters, not raw bytes; for example
				// 3 bytes give 4 characters.
				m_ExtraResponseData = Convert.ToBase64String(ExtraData);
				m_ExtraDataLength = m_ExtraResponseData.Length;
			}
			else
			{
				m_ExtraResponseData = null;
				m_ExtraDataLength = 0;
			}
		}	//	public void SetExtraResponseData(byte[] ExtraData)
		
		/// <SUMMARY>retrieve extra data from base64 representation to raw byte array</SUMMARY>
		public byte[] GetExtraResponseData()
		{
			byte[] result = null;
			if( (m_ExtraDataLength > 0 ) && ( null != m_ExtraResponseData ) )
			{
				// Converts the Base64 text back into raw bytes; null is returned when no extra
				// data is held.
				result = Convert.FromBase64String(m_ExtraResponseData);
			}
			return result;
		}	//	public byte[] GetExtraResponseData()

		/// <summary>
		/// GetAsString							
		///  implemetation of  base virtual method
		/// </summary>
		/// <returns></returns>
		/// <remarks />
		public override string GetAsString()
		{
			string result;
			// The length field is always sent, "0" included, so a reader always finds it as the
			// first extra field.
			if(m_ExtraDataLength > 0)
			{
				result = BuildCommandStr(m_ExtraDataLength.ToString(),
					m_ExtraResponseData);
			}
			else
			{
				result = BuildCommandStr(m_ExtraDataLength.ToString());
			}
			
			return result;
		}	//	public override string GetAsString()
	}	//	internal class ValidateUserAccountResponse : ValidResponse
}	//	namespace RaldaVo.SiteLicensing
