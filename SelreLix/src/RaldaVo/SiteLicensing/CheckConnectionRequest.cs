namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// CheckConnectionRequest
	/// This is a command sent to License Service, to check license engine connection.
	///   CmdData will contains the SiteLicense and TimeInSec in base class, and optionally a version string.
	///	
	///   Given that CheckConnection performs the authentication of the secret key distinct from the site key,
	///   This class is a subclass of Request.
	///   
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	
	internal class CheckConnectionRequest : Request
	{
		protected string m_VersionStr;
		
		/// <SUMMARY>
		/// VersionStr
		/// This property is GET-ONLY.
		/// 
		/// <RETURNS>
		///		m_VersionStr:  Client Version Str
		/// </RETURNS>
		/// <SEE></SEE>
		/// </SUMMARY>
		public string VersionStr
		{
			get
			{
				return m_VersionStr;
			}
		}	//	public string VersionStr
		
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Params"></PARAM>
		public CheckConnectionRequest(string Params) : base(CMD_CHECK_CONNECTION,Params)
		{
			// The version is the optional third field; when it is missing it becomes empty rather
			// than null.
			if(m_Params.Length > 2)
			{
				m_VersionStr = m_Params[2];
			}
			else
			{
				m_VersionStr = "";
			}
		}

		public CheckConnectionRequest(string SiteLicense, string TimeInSec, string VersionStr) : base(CMD_CHECK_CONNECTION,SiteLicense,TimeInSec)
		{
			m_VersionStr = VersionStr;
		}

		/// <SUMMARY>
		/// GetAsString
		///		Override of base to add version parameter, when appropriate.
		/// </SUMMARY>
		/// <RETURNS> Complete Request as string, with version str if appropriate</RETURNS>
		/// <REMARKS></REMARKS>
		public override string GetAsString() 
		{
			String sResult;
			sResult = base.GetAsString() ;
			// An empty or null version is not written, so a request without a version keeps the
			// two-field layout older readers expect.
			if (m_VersionStr != null && m_VersionStr.Length > 0)
			{
				sResult += SEPERATOR_CHAR + m_VersionStr ;
			}
			return sResult;
		}
		
	}	//	internal class CheckConnectionRequest : Request
}	//	namespace RaldaVo.SiteLicensing
