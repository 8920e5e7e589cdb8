namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// LicenseUpdateRequest
	/// This is a command sent to License Service, when the user periodically pings the server 
    ///	to update the license.
	///   After the SiteLicense and TimeInSec of the base class, CmdData will contain
	///
	///   MachineID
	///   UserID 
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	
	internal class LicenseUpdateRequest : Request
	{
		/// <SUMMARY>
		///	MachineID
		///  This property is GET/SET.
		/// </SUMMARY>
		/// <RETURNS>
		///	  m_MachineID:  Machine Identification Number.
		/// </RETURNS>
		/// <PARAM Name="MachineID"></PARAM>
		public string MachineID
		{
			get
			{
				return m_MachineID;
			}
			set
			{
				m_MachineID = value;
			}
		}	//	public string MachineID

		/// <SUMMARY>
		///  UserID
		///  This property is GET-ONLY.
		/// </SUMMARY>
		/// <RETURNS>
		///  m_UserID:  User ID
		/// </RETURNS>
		public string UserID
		{
			get
			{
				return m_UserID;
			}
		}	//	public string UserID

		/// <SUMMARY>
		///	m_MachineID - Machine Identification Number
		/// </SUMMARY>
		protected string m_MachineID;
		/// <SUMMARY>
		/// m_UserID - AspNetUsers table unique ID
		/// </SUMMARY>
		protected string m_UserID;
		
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="Params"></PARAM>
		public LicenseUpdateRequest(string  Params) :base(CMD_LICENSE_UPDATE,Params)
		{
			// MachineID and UserID are required in the third and fourth fields; with fewer fields
			// the constructor throws.
			if (m_Params.Length > 3)
			{
				m_MachineID = m_Params[2];
				m_UserID = m_Params[3];
			}	//	if
			else
				throw new ArgumentException();
		}	//	public LicenseUpdateRequest(string Params) 

	}	//	internal class LicenseUpdateRequest : Request
}	//	namespace RaldaVo.SiteLicensing
