namespace RaldaVo.SiteLicensing
{
	///  <summary>
	/// PassThroughLocalServiceCommand
	/// The class supports all requests with a quaranteed SiteLicense parameter.
    ///	This parameter is used to communicate the request to the Processing Site License engine.
    ///	CmdData uses the SiteLicense, and ExtraData is forwarded directly to the PSL Engine.
	///  </summary>
	///  <REMARKS></REMARKS>
	
	internal class PassThroughLocalServiceCommand : LocalServiceCommand
	{
		///  <summary>Site License from client request</summary>
		protected string m_SiteLicense;

		///  <summary>
		///  SiteLicense
		///  This property is GET-ONLY.
		///  </summary>
		///  <value>m_SiteLicense:  Processing Site License Value from client request</value>
		public string SiteLicense
		{
			get
			{
				return m_SiteLicense;
			}
		}	//	public string SiteLicense


		/// <summary>
		/// SiteLicense is kept apart from the base credentials; ExtraData goes to the base
		/// unchanged.
		/// </summary>
		public PassThroughLocalServiceCommand(string Code, string UserName, string Password, string SiteLicense, byte[] ExtraData) 
			: base(Code, UserName, Password,ExtraData)
		{
			m_SiteLicense = SiteLicense;
		}
	
	
	}	//	class PassThroughLocalServiceCommand   
}	//	namespace RaldaVo.SiteLicensing
