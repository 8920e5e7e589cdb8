namespace RaldaVo.SiteLicensing
{
	/// <SUMMARY>
	///  PassThroughResponse (Params)
	///  This response transparently returns the command data from the Sitelicense Server to the utility.
	///  
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>
	
	internal class PassThroughResponse : Response 
	{
		/// <SUMMARY>
		///	m_CmdData
		/// </SUMMARY>
		protected byte[] m_CmdData;
		/// <SUMMARY></SUMMARY>
		/// <PARAM name="CmdData"></PARAM>
		public PassThroughResponse(byte[] CmdData)  : base("")
		{
			// The bytes are kept exactly as received and encryption is turned off, so the data is
			// not processed a second time.
			m_CmdData = CmdData;
			m_bEncrypt = false ;
		}

		/// <SUMMARY>
		///	GetBytes()
		/// This method actually returns the command data that was received from the server 
		/// instead of its object form.
		/// 
		/// </SUMMARY>
		/// <VALUE>byte[]</VALUE>
		/// <REMARKS>
		/// The string returned should not be encoded since it is already in encoded state.
		/// </REMARKS>
		/// 
		public override byte[] GetBytes()
		{
			// Returns the stored array itself, or null if null was passed to the constructor.
			return (m_CmdData);
		}
		/// <SUMMARY>
		///  GetAsString()
		///  Returns an empty string; the command data is only available through GetBytes.
		///  
		/// </SUMMARY>
		/// <VALUE>string</VALUE>
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public override string GetAsString()
		{
			// There is no text form, so callers that log or compare GetAsString see an empty
			// string here.
			return "";
		}
	}	//	class PassThroughResponse : Response
}	//	namespace RaldaVo.SiteLicensing
