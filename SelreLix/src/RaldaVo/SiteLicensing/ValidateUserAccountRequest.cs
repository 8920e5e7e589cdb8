namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// ValidateUserAccountRequest
	/// This is a command sent to License Service, to validate user login credentials.
	///   CmdData where \t separates values is SiteLicense, TimeInSec, UserName and Password.
	///   Extends Request to support username and password.
	///   SL-630 support
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	
	internal class ValidateUserAccountRequest : Request
	{
		/// <SUMMARY> Credential username </SUMMARY>
		protected string m_UserName;

		/// <SUMMARY> Credential password</SUMMARY>
		protected string m_Password;
		
		/// <SUMMARY> Credential username</SUMMARY>
		public string UserName
		{
			get
			{
				return m_UserName;
			}
		}	

		/// <SUMMARY> Credential password</SUMMARY>
		public string Password
		{
			get
			{
				return m_Password;
			}
		}	
		
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Params">parameters for the request include site license and date</PARAM>
		public ValidateUserAccountRequest(string Params) : base(CMD_VALIDATE_USERACCOUNT, Params)
		{
			// UserName and Password must be the third and fourth fields; with fewer fields the
			// constructor throws.
			if(m_Params.Length > 3 )
			{
				// additional params are UserName and Password
				m_UserName = m_Params[2];
				m_Password = m_Params[3];
			}
			else
				throw new ArgumentException();
		}	//	public ValidateUserAccountRequest(string Params)
		
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="SiteLicense"></PARAM>
		/// <PARAM name="TimeInSec"></PARAM>
		/// <PARAM name="UserName"></PARAM>
		/// <PARAM name="Password"></PARAM>
		public ValidateUserAccountRequest(string SiteLicense, string TimeInSec, 
			string UserName, string Password) : base(CMD_VALIDATE_USERACCOUNT, SiteLicense, TimeInSec)
		{
			// additional params are UserName and Password
			m_UserName = UserName;
			m_Password = Password;
			
			// must reconstruct Params to include the added parameters
			int origLen = m_Params.Length;
			string[] copyParams = new string[origLen + 2]; 
			Array.Copy(m_Params,  copyParams, origLen);
			copyParams[origLen] = UserName;
			copyParams[origLen + 1] = Password;
			m_Params = copyParams;
		}	//	public ValidateUserAccountRequest(...)
		
	}	//	internal class ValidateUserAccountRequest : Request
}	//	namespace RaldaVo.SiteLicensing
