namespace RaldaVo.SiteLicensing
{
	using System.Text;

	///  <summary>
	/// TestConnectionRequest
	/// This is a request from the Utility to test whether it can obtain a connection to the local licensing engine.
	///  </summary>
	///  <REMARKS>
	/// no parameters, thus no security issue. this is a config-ui only operation
	///  </REMARKS>
	internal class TestConnectionRequest : ConfigToolRequest
	{
		/// <SUMMARY>constructor</SUMMARY>
		public TestConnectionRequest() : base(CMD_TEST_CONNECTION)
		{ } 

		/// <SUMMARY>get command as a single string</SUMMARY>
		/// <RETURNS>string representation</RETURNS>
		public override string GetAsString()
		{
			// The request is only the code, with no parameters, so the bytes are the ASCII of
			// "TST".
			return (m_Code);
		}	//	public string GetAsString()

		/// <SUMMARY>get command as a byte array</SUMMARY>
		/// <RETURNS>byte[] representation</RETURNS>
		public override byte[] GetBytes()
		{
			return System.Text.Encoding.ASCII.GetBytes(GetAsString());
		}	//	public virtual byte[] GetBytes()
	}	//	internal class TestConnectionRequest : ConfigToolRequest
}	//	namespace RaldaVo.SiteLicensing
