using System;
using System.Security.Cryptography;
using System.Text;

namespace PdbSyncCommon
{
	/// <summary>
	/// The client updates a master publishes to its copies, signed with the master's private key
	/// so that a copy can check them against the master's public key.
	/// </summary>
	public class PublishedUpdateList
	{
		/// <summary>
		/// The published update list as text; this is what the signature covers.
		/// </summary>
		public string Data { get; set; }
		/// <summary>
		/// Base64 RSA/SHA-256 (PKCS#1 v1.5) signature of Data in UTF-8.
		/// </summary>
		public string Signature { get; set; }
		/// <summary>
		/// The certificate given when signing, if any.
		/// </summary>
		public byte[] Certificate { get; set; }

		/// <summary>
		/// Signs Data with the RSA private key given in .NET XML form (the "Private key" setting).
		/// </summary>
		public void Sign(string privateKeyXml, byte[] cert)
		{
			using (RSA rsa = RSA.Create())
			{
				rsa.FromXmlString(privateKeyXml);
				byte[] sig = rsa.SignData(Encoding.UTF8.GetBytes(Data ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				Signature = Convert.ToBase64String(sig);
			}
			Certificate = cert;
		}
	}
}
