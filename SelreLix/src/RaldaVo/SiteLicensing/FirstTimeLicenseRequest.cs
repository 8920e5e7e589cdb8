namespace RaldaVo.SiteLicensing
{
	using System;
	/// <SUMMARY>
	/// FirstTimeLicenseRequest
	/// 
	/// This is a command sent to License Service, when the user enters the serial number key for the
	///   first time. Also, the client sends this information when the same user install in a new machine.
	/// 
	///   After the SiteLicense and TimeInSec of the base class, CmdData will contain MachineID, UserID,
	///   Contact Name, Telephone, Email and Old Machine ID (RC2), separated by a tab char.
	///   <MachineID>
	///   <UserID> 
	///   <Contact Name> 
	///	  <Telephone #>
	///   <Email> 
	///   <Old MachineID>
	/// 
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	internal class FirstTimeLicenseRequest : Request
	{
		/// <SUMMARY>
		/// m_MachineID - Machine Identification number
		/// </SUMMARY>
		protected string m_MachineID;
		/// <SUMMARY>
		///   m_ContactName - Contact person name
		/// </SUMMARY>
		protected string m_ContactName;
		/// <SUMMARY>
		///   m_Telephone - Contact person phone
		/// </SUMMARY>
		protected string m_Telephone;
		/// <SUMMARY>
		///   m_Email - Contact email address
		/// </SUMMARY>
		protected string m_Email;
		/// <SUMMARY>
		///   m_PrevMachineID(RC2) - Previously registered machine ID
		/// </SUMMARY>
		protected string m_PrevMachineID;
		/// <SUMMARY>
		///		m_UserID
		/// </SUMMARY>
		protected string m_UserID;
		
      
        /// <SUMMARY>
		///		This is running Utility UserID
		/// </SUMMARY>
		public string UserID
		{
			get
			{
				return m_UserID;
			}
		}   //  public string UserID

		/// <SUMMARY>
		///	 MachineID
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
		/// ContactName
		/// This property is GET-ONLY.
		/// </SUMMARY>
		/// <RETURNS>
		/// m_ContactName:  Company Contact Name.
		/// </RETURNS>
		public string ContactName
		{
			get
			{
				return m_ContactName;
			}
		}	//	public string ContactName

		/// <SUMMARY>
		/// Telephone
		/// This property is GET-ONLY.
		/// </SUMMARY>
		/// <RETURNS>
		///  m_Telephone:  Company Contact Telephone number. 
		/// </RETURNS>
		public string Telephone
		{
			get
			{
				return m_Telephone;
			}
		}	//	public string Telephone

		/// <SUMMARY>
		///  Email
		///  This property is GET-ONLY.
		/// </SUMMARY>
		/// <RETURNS>
		///  m_Email:  Company Contact Email
		/// </RETURNS>
		public string Email
		{
			get
			{
				return m_Email;
			}
		}	//	public string Email

		/// <SUMMARY>
		///  OldMachineID (RC2)
		///  This property is GET/SET.
		/// </SUMMARY>
		/// <RETURNS>
		///  m_PrevMachineID: Previous registered machine ID
		/// </RETURNS>
		public string OldMachineID
		{
			get
			{
				return m_PrevMachineID;
			}
			set
			{
				m_PrevMachineID = value;
			}
		}	//	public string OldMachineID

		/// <SUMMARY>
		///   FirstTimeLicenseRequest (string Params)
		/// 
		///   Constructs a new FirstTimeLicenseRequest using the Params. All values are tab separated.
		/// </SUMMARY>
		/// <PARAM name="Params">Parameter</PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// Requires 2 Base Parameters and 
		/// additional Parameters listed in individual command property comments.
		/// </REMARKS>
		/// 
		public FirstTimeLicenseRequest(string  Params) :base(CMD_FIRST_TIME_LICENSE,Params)
		{
			// All six extra fields, index 2 to 7, must be present, even when the last one is
			// empty; a request with only seven fields throws.
			if(m_Params.Length > 7)
			{
				m_MachineID = m_Params[2];
				m_UserID    = m_Params[3];
				m_ContactName = m_Params[4];
				m_Telephone = m_Params[5];
				m_Email = m_Params[6];
				m_PrevMachineID = m_Params[7];

				// This is an optional field so we have to check.				
				if (m_PrevMachineID.Length == 0)
				{
					m_PrevMachineID = null; // create valid null
				}
			}	//	if
			else
				throw new ArgumentException();
		}	//	public FirstTimeLicenseRequest(string Params)

	}	//	internal class FirstTimeLicenseRequest : Request
}	//	namespace RaldaVo.SiteLicensing
