namespace RaldaVo.SiteLicensing
{
	using System;

	///  <summary>
	/// TestConnectionResponse
	/// This is the response to a test connection request, carrying the result and an optional error message.
	///  </summary>
	internal class TestConnectionResponse : Response
	{
		/// <SUMMARY>result of the test</SUMMARY>
		private bool m_bResult;

		/// <SUMMARY>error message on failure</SUMMARY>
		private string m_ErrorMsg;

		/// <SUMMARY>error message on failure</SUMMARY>
		public string ErrorMsg
		{
			get
			{
				return m_ErrorMsg;
			}
		}	//	public string ErrorMsg

		/// <SUMMARY>result of the test</SUMMARY>
		public bool Result
		{
			get
			{
				return m_bResult;
			}
		}	//	public bool Result

		/// <SUMMARY>Constructor</SUMMARY>
		/// <PARAM name="Result">result of the test</PARAM>
		/// <PARAM name="ErrorMsg">error message on failure</PARAM>
		public TestConnectionResponse(bool Result, string ErrorMsg) : base(CMD_TEST_CONNECTION)
		{
			m_bResult = Result;
			m_ErrorMsg = ErrorMsg;
		}

		/// <SUMMARY>
		/// FromString
		///   Builds a response from the command code and command data, or null if the code does not match
		///   or there is no data.
		/// </SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		/// <PARAM name="CmdData">Command Data</PARAM>
		/// <RETURNS>response or null</RETURNS>
		public static TestConnectionResponse FromString(string Code, string CmdData)
		{
			TestConnectionResponse r = null;
			// Returns null for a different code or for empty data. A null CmdData throws before
			// the length test is reached.
			if(String.CompareOrdinal(Code, CMD_TEST_CONNECTION) == 0 && CmdData.Length > 0)
			{
				bool bResult;
				string sErrorMsg = "";
				// Only the first character sets the result; any character other than 'O',
				// including 'N', counts as failure.
				string sResult = CmdData.Substring(0, 1);
				if(String.CompareOrdinal(OK.ToString(), sResult) == 0)
				{
					bResult = true;
				}
				else
				{
					bResult = false;
				}
				// Everything after the flag character is taken as the error message, for example
				// "NTimeout" gives false and "Timeout".
				if(CmdData.Length > 1)
				{
					sErrorMsg = CmdData.Substring(1);
				}
				r = new TestConnectionResponse(bResult, sErrorMsg);
			}
			return r;
		}	//	public static TestConnectionResponse FromString(string Code, string CmdData)

		/// <SUMMARY>get response as a single string</SUMMARY>
		/// <RETURNS>string representation</RETURNS>
		public override string GetAsString()
		{
			string sResult = m_Code;
			// On success only 'O' is written and any message is dropped, so a parsed success
			// always comes back with an empty message.
			if(m_bResult)
			{
				sResult += OK.ToString();
			}
			else
			{
				sResult += NOT_OK.ToString() + m_ErrorMsg;
			}
			return sResult;
		}	//	public override string GetAsString()
	}	//	internal class TestConnectionResponse : Response
}	//	namespace RaldaVo.SiteLicensing
