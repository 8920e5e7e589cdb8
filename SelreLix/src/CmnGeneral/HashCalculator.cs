using System.Security.Cryptography;
using System.Text;

namespace CmnGeneral
{
	/// <summary>
	/// Hashes for comparing secrets without storing them.
	/// </summary>
	public static class HashCalculator
	{
		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The SHA-256 hash of the text's UTF-8 bytes (32 bytes).
		/// </summary>
		public static byte[] QuickHash(string text)
		{
			return SHA256.HashData(Encoding.UTF8.GetBytes(text));
		}
	}
}
