namespace RaldaVo.SiteLicensing
{
	///  <summary>
	/// SiteLicenseCommand
	/// The class has no SiteLicense to authorize the client request,
    /// but provide the request entity sufficient information to authorize.
	///  </summary>
	///  <REMARKS></REMARKS>
	
	internal class SiteLicenseCommand : LocalServiceCommand
	{
		///  <summary>Time of request in seconds to facilitate encryption protocol</summary>
		protected string m_TimeInSec;
		
		///  <summary>
		///  TimeInSec
		///  This property is GET-ONLY.
		///  </summary>
		///  <value>m_TimeInSec:  Time in seconds</value>
		public string TimeInSec
		{
			get
			{
				return m_TimeInSec;
			}
		}	//	public string TimeInSec
	

		/// <summary>
		/// The code is always GSL and there is never extra data; only the time and the credentials
		/// are carried.
		/// </summary>
		public SiteLicenseCommand(string TimeInSec, string UserName, string Password) : 
			base(CMD_GET_SITE_LICENSE, UserName, Password, null)
		{
			m_TimeInSec = TimeInSec;
		}
	}	//	class SiteLicenseCommand 	
}	//	namespace RaldaVo.SiteLicensing
