namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// PdbLicenseSerialNumber
	/// The site licence serial number as the local settings store it (setting "SiteLicense").
	/// </SUMMARY>
	/// <REMARKS>
	/// The text is kept exactly as given and ToString gives it back unchanged, so it compares
	/// with the SiteLicense field of a request. The only rule is that it is not empty.
	/// </REMARKS>
	public class PdbLicenseSerialNumber
	{
		/// <SUMMARY> The serial number text </SUMMARY>
		private readonly string m_Value;

		private PdbLicenseSerialNumber(string Value)
		{
			m_Value = Value;
		}

		/// <SUMMARY>
		/// TryParse
		///   Gives false and a null result for a null or empty text.
		/// </SUMMARY>
		public static bool TryParse(string s, out PdbLicenseSerialNumber result)
		{
			if (string.IsNullOrEmpty(s)) {
				result = null;
				return false;
			}
			result = new PdbLicenseSerialNumber(s);
			return true;
		}

		/// <SUMMARY>
		/// Parse
		///   Throws FormatException for a null or empty text.
		/// </SUMMARY>
		public static PdbLicenseSerialNumber Parse(string s)
		{
			PdbLicenseSerialNumber result;
			if (!TryParse(s, out result))
				throw new FormatException("The site licence serial number is empty.");
			return result;
		}

		/// <SUMMARY> The serial number as stored in the settings </SUMMARY>
		public override string ToString()
		{
			return m_Value;
		}
	}	//	public class PdbLicenseSerialNumber
}	//	namespace RaldaVo.SiteLicensing
