namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// ValidResponse
	/// This is the base class for responses carrying the request time in seconds, a result and an error code.
	///   CmdData is TimeInSec, Result ('O' or 'N') and the error code as three digits, followed on success
	///   by extra parameters, all separated by a tab char.
	/// </SUMMARY>
	internal abstract class ValidResponse : Response
	{
		/// <SUMMARY> Request time in seconds </SUMMARY>
		protected string m_TimeInSec;

		/// <SUMMARY> Request processing result </SUMMARY>
		protected bool m_bResult;

		/// <SUMMARY> Error code </SUMMARY>
		protected ERROR_CODE m_ErrorCode;

		/// <SUMMARY> Parameters following the error code </SUMMARY>
		protected string[] m_ExtraParams;

		/// <SUMMARY> Request time in seconds </SUMMARY>
		public string TimeInSec
		{
			get
			{
				return m_TimeInSec;
			}
		}	//	public string TimeInSec

		/// <SUMMARY> Request processing result </SUMMARY>
		public bool Result
		{
			get
			{
				return m_bResult;
			}
		}	//	public bool Result

		/// <SUMMARY> Error code </SUMMARY>
		public ERROR_CODE ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
			set
			{
				m_ErrorCode = value;
			}
		}	//	public ERROR_CODE ErrorCode

		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		/// <PARAM name="TimeInSec">Request Time in Seconds</PARAM>
		/// <PARAM name="Result">Request Processing Result</PARAM>
		/// <PARAM name="ErrorCode">Error code</PARAM>
		public ValidResponse(string Code, string TimeInSec, bool Result, ERROR_CODE ErrorCode) : base(Code)
		{
			m_TimeInSec = TimeInSec;
			m_bResult = Result;
			m_ErrorCode = ErrorCode;
		}

		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		/// <PARAM name="TimeInSec">Request Time in Seconds</PARAM>
		/// <PARAM name="Result">Request Processing Result</PARAM>
		public ValidResponse(string Code, string TimeInSec, bool Result) : this(Code, TimeInSec, Result, ERROR_CODE.NO_ERROR)
		{
		}

		/// <SUMMARY>
		/// ValidResponse (Code, Params)
		///   Constructs a response from the received parameter string.
		/// </SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		/// <PARAM name="Params">Parameters</PARAM>
		public ValidResponse(string Code, string Params) : base(Code)
		{
			string sResult;
			string sErrorCode;
			string[] sArray = SplitParams(Params);
			// The time, result flag and error code must all be present; with fewer fields the
			// constructor throws ArgumentException.
			if(sArray.Length >= 3)
			{
				m_TimeInSec = sArray[0];
				sResult = sArray[1];
				sErrorCode = sArray[2];
				// Only an exact "O" counts as success; any other text is read as failure.
				m_bResult = (String.CompareOrdinal(OK.ToString(), sResult) == 0);
				// Enum.Parse accepts the zero-padded digits, for example "005" becomes
				// LICENSE_QUOTA_FULL. A non-numeric name that matches no member throws, but a
				// number outside the defined values is still accepted.
				m_ErrorCode = (ERROR_CODE) Enum.Parse(typeof(ERROR_CODE), sErrorCode);
				// Any fields after the first three are copied in order; m_ExtraParams stays null
				// when there are none.
				int iExtraCount = sArray.Length - 3;
				if(iExtraCount > 0)
				{
					m_ExtraParams = new string[iExtraCount];
					Array.Copy(sArray, 3, m_ExtraParams, 0, iExtraCount);
				}
			}
			else
				throw new ArgumentException();
		}	//	public ValidResponse(string Code, string Params)

		/// <SUMMARY>
		/// BuildCommandStr
		///   Builds Code, TimeInSec, Result and error code; on success the given parameters follow.
		/// </SUMMARY>
		/// <PARAM name="Parameters">extra parameters</PARAM>
		/// <RETURNS>command string</RETURNS>
		protected string BuildCommandStr(params string[] Parameters)
		{
			int iErrorCode;
			string sErrorCode;
			// The time is written straight after the code with no tab, in the same way
			// Request.GetAsString joins the code to its first parameter.
			string sResult = m_Code + m_TimeInSec;
			iErrorCode = (int)m_ErrorCode;
			// The error code is padded to three digits, for example 8 gives "008".
			sErrorCode = iErrorCode.ToString("000");
			if(m_bResult)
			{
				sResult += SEPERATOR_CHAR.ToString() + OK.ToString() + SEPERATOR_CHAR.ToString() + sErrorCode;
				for(int i = 0; i < Parameters.Length; i++)
				{
					sResult += SEPERATOR_CHAR.ToString() + Parameters[i];
				}
			}
			else
			{
				// On failure the extra parameters are dropped, so a failed response never carries
				// data after the error code.
				sResult += SEPERATOR_CHAR.ToString() + NOT_OK.ToString() + SEPERATOR_CHAR.ToString() + sErrorCode;
			}
			return sResult;
		}	//	protected string BuildCommandStr(params string[] Parameters)
	}	//	internal abstract class ValidResponse : Response
}	//	namespace RaldaVo.SiteLicensing
