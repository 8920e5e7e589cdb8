namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// BaseCommand
    /// This is the base class for all the Local License Engine commands and responses.
	/// 
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	internal abstract class BaseCommand
	{
		/// <SUMMARY>
		///		CMD_FIRST_TIME_LICENSE - FTL - First time license command.
		/// </SUMMARY>
		public const string CMD_FIRST_TIME_LICENSE = "FTL";
 		/// <SUMMARY>
        ///      CMD_LICENSE_UPDATE - LUP - License Update command.
		/// </SUMMARY>
		public const string CMD_LICENSE_UPDATE = "LUP";
		/// <SUMMARY>
		///      CMD_LOCAL_SERVER_ADDRESS
		/// </SUMMARY>
		public const string CMD_LOCAL_SERVER_ADDRESS = "LSA";
		/// <SUMMARY>
		///      CMD_GET_SITE_LICENSE
		/// </SUMMARY>
		public const string CMD_GET_SITE_LICENSE = "GSL";
		/// <SUMMARY>
		///      CMD_CHECK_CONNECTION
		/// </SUMMARY>
		public const string CMD_CHECK_CONNECTION = "CON";
		/// <SUMMARY>
		///      CMD_GET_STATISTICS
		/// </SUMMARY>
		public const string CMD_GET_STATISTICS = "STA";
		/// <SUMMARY>
		///      CMD_TEST_CONNECTION
		/// </SUMMARY>
		public const string CMD_TEST_CONNECTION = "TST";
		/// <SUMMARY>
		///      CMD_VALIDATE_USERACCOUNT
		/// </SUMMARY>
		public const string CMD_VALIDATE_USERACCOUNT = "VAL";
		/// <SUMMARY>
		///      RESPONSE_INVALID - INV - Invalid request
		/// </SUMMARY>
		public const string RESPONSE_INVALID = "INV";

		/// <SUMMARY>
		///      Seperator Char
		/// </SUMMARY>
		public const char SEPERATOR_CHAR = (char)9;

		/// <SUMMARY>
		///		OK - Validations succeeded
		/// </SUMMARY>
		public const char OK = 'O';
		/// <SUMMARY>
		///		NOT_OK - Validations failed
		/// </SUMMARY>
		public const char NOT_OK = 'N';		

		/// <SUMMARY>
		///		m_Code - Command Code
		/// </SUMMARY>
		protected string m_Code;

		/// <SUMMARY>
		/// Code
		/// This property is GET-ONLY.
		/// 
		/// <RETURNS>
		///		m_Code:  Command Code
		/// </RETURNS>
		/// <SEE></SEE>
		/// </SUMMARY>
		public string Code
		{
			get
			{
				return m_Code;
			}
		}	//	public string code
	

		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Code"></PARAM>
		public BaseCommand(string Code)
		{
			// The code is stored as given and written first by every GetAsString, with no
			// separator between it and the first parameter.
			m_Code=Code;
		}


		/// <summary>
		/// Splits on the tab only. An empty string yields one empty element, never an empty array,
		/// so callers that check the length see 1.
		/// </summary>
		protected static string[] SplitParams(string Params)
		{
			string[] sArray =(Params.Split(SEPERATOR_CHAR));
			return sArray;
		}
	}



}	//	namespace RaldaVo.SiteLicensing
