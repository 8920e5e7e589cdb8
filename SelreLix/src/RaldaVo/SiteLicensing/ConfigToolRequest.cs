namespace RaldaVo.SiteLicensing
{
	///  <summary>
	/// ConfigToolRequest
	/// This is the base class for requests from the configuration tool to the local licensing engine.
	///  </summary>
	internal abstract class ConfigToolRequest : BaseCommand
	{
		/// <SUMMARY>get command as a single string</SUMMARY>
		public abstract string GetAsString();

		/// <SUMMARY>get command as a byte array</SUMMARY>
		public abstract byte[] GetBytes();

		/// <SUMMARY>Constructor</SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		public ConfigToolRequest(string Code) : base(Code)
		{
		}
	}	//	internal abstract class ConfigToolRequest : BaseCommand
}	//	namespace RaldaVo.SiteLicensing
