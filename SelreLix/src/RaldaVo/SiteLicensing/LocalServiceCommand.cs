namespace RaldaVo.SiteLicensing
{
	///  <summary>
	/// LocalServiceCommand
	/// This class supports communication between Pass Through Site Licensing Clients and the Local Site Licensing Service.
	///     This base class contains an Authentication Username and Password, and a SiteLicense that are used to validates 
	///   validate the authenticity between the local client and the Local service.
    ///       Not all requests will have a SiteLicense defined (e.g. GSL, STA, etc.) so this is not part of the base class 
	///		and is therefore provided in derived classes.
    ///       Some commands may have extra data as defined in the ExtraData descendant class.
    ///       Specific command class descendants will be defined in local service project.
	///  </summary>
	///  <REMARKS></REMARKS>

	internal abstract class LocalServiceCommand : BaseCommand
	{
		///  <summary>Credential username</summary>
		protected string m_UserName;
		///  <summary>Credential password</summary>
		protected string m_Password;
		///  <summary>data extracted from request body</summary>
		protected byte[] m_ExtraData;
		
		///  <summary>
		///  UserName
		///  This property is GET-ONLY.
		///  </summary>
		///  <value>m_UserName:  Authentication Username</value>
		public string UserName
		{
			get
			{
				return m_UserName;
			}
		}	//	public string UserName

		///  <summary>
		///  Password
		///  This property is GET-ONLY.
		///  </summary>
		///  <value>m_Password:  Authentication Password</value>
		public string Password
		{
			get
			{
				return m_Password;
			}
		}	//	public string Password

		///  <summary>
		///  ExtraData
		///  This property is GET-ONLY.
		///  </summary>
		///  <value>m_ExtraData:  Extra data from request body</value>
		public byte[] ExtraData
		{
			get
			{
				return m_ExtraData;
			}
		}	//	public byte[] ExtraData
	

		/// <summary>
		/// ExtraData is stored as the same array, not a copy, so later changes by the caller show
		/// through the ExtraData property.
		/// </summary>
		public LocalServiceCommand(string Code, string UserName, string Password, byte[] ExtraData) : base(Code)
		{
			m_UserName = UserName;
			m_Password = Password;
			m_ExtraData = ExtraData;
		}
	}	//	class LocalServiceCommand   
}	//	namespace RaldaVo.SiteLicensing
