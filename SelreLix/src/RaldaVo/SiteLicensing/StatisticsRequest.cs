namespace RaldaVo.SiteLicensing
{
	using System.Text;

	///  <summary>
	/// StatisticsRequest
	/// This is a request from the Utility to obtain statistics from the local licensing engine.
	///  </summary>
	///  <REMARKS>
	/// no parameters, thus no security issue. this is a config-ui only operation
	///  </REMARKS>
	internal class StatisticsRequest : ConfigToolRequest 
	{
		/// <SUMMARY>Constructor</SUMMARY>
		public StatisticsRequest () : base(CMD_GET_STATISTICS)
		{ } 

		/// <SUMMARY>get command as a single string</SUMMARY>
		/// <RETURNS>string representation</RETURNS>
		public override string GetAsString()
		{
			// The request is only the code, with no parameters, so the bytes are the ASCII of
			// "STA".
			return (m_Code);
		}	//	public string GetAsString()

		/// <SUMMARY>get command as a byte array</SUMMARY>
		/// <RETURNS>byte[] representation</RETURNS>
		public override byte[] GetBytes()
		{
			return System.Text.Encoding.ASCII.GetBytes(GetAsString());
		}	//	public virtual byte[] GetBytes()
	}	//	internal class StatisticsRequest : ConfigToolRequest
}	//	namespace RaldaVo.SiteLicensing
