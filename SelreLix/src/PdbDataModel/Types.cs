using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdbLoginCommon;

namespace PdbDataModel
{
	//=================================================================================================
	/// <summary>
	/// Database configuration values read and written as one set: the raw setting values
	/// (GlobalValues, LocalValues; these two travel over the wire) and typed views of the known
	/// names. Booleans are stored as "1"/"0", objects as JSON.
	/// </summary>
	//=================================================================================================
	public class DatabaseCfgValues
	{
		public KeyValuePair<string, string>[] GlobalValues { get; set; }
		public KeyValuePair<string, string>[] LocalValues { get; set; }

		public DatabaseCfgValues()
		{
			GlobalValues = new KeyValuePair<string, string>[0];
			LocalValues = new KeyValuePair<string, string>[0];
		}

		// Global settings
		[JsonIgnore] public bool UseStrongPasswords { get { return GetBool(true, "Use Strong Passwords") ?? false; } set { SetBool(true, "Use Strong Passwords", value); } }
		[JsonIgnore] public bool WeakSecurityCompatible { get { return GetBool(true, "Weak Security Compat") ?? false; } set { SetBool(true, "Weak Security Compat", value); } }
		[JsonIgnore] public DataFilterCriteria FilterCriteria { get { return GetObject<DataFilterCriteria>(true, "Data Filter Criteria"); } set { SetObject(true, "Data Filter Criteria", value); } }
		[JsonIgnore] public string FieldDbSavePath { get { return Get(true, "Field DB Save Folder"); } set { Set(true, "Field DB Save Folder", value); } }
		[JsonIgnore] public PdbAdminOptions.PasswordRequirements PasswordReq { get { return GetObject<PdbAdminOptions.PasswordRequirements>(true, "Password Requirement"); } set { SetObject(true, "Password Requirement", value); } }

		// Local settings
		[JsonIgnore] public bool? RestrictDbNames { get { return GetBool(false, "Restrict DB Names"); } set { Set(false, "Restrict DB Names", value.HasValue ? (value.Value ? "1" : "0") : null); } }
		[JsonIgnore] public int? RegionSelectionLimit { get { int v; return int.TryParse(Get(false, "Region Select Limit"), out v) ? v : (int?)null; } set { Set(false, "Region Select Limit", value?.ToString()); } }
		[JsonIgnore] public PdbLoginSettings LoginSettings { get { return GetObject<PdbLoginSettings>(false, "Login Settings"); } set { SetObject(false, "Login Settings", value); } }
		[JsonIgnore] public string SiteLicenseSerialNumber { get { return Get(false, "SiteLicense"); } set { Set(false, "SiteLicense", value); } }
		[JsonIgnore] public string SiteLicenseSiteKey { get { return Get(false, "SiteKey"); } set { Set(false, "SiteKey", value); } }

		/// <summary>The raw value of a setting in this set, or null.</summary>
		public string Get(bool bGlobal, string name)
		{
			KeyValuePair<string, string>[] values = bGlobal ? GlobalValues : LocalValues;
			return values.Where(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
		}

		/// <summary>Adds or replaces a setting in this set.</summary>
		public void Set(bool bGlobal, string name, string value)
		{
			KeyValuePair<string, string>[] values = bGlobal ? GlobalValues : LocalValues;
			values = values.Where(kv => !kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
				.Concat(new[] { new KeyValuePair<string, string>(name, value) }).ToArray();
			if (bGlobal)
				GlobalValues = values;
			else
				LocalValues = values;
		}

		private bool? GetBool(bool bGlobal, string name)
		{
			string v = Get(bGlobal, name);
			if (string.IsNullOrEmpty(v))
				return null;
			return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		private void SetBool(bool bGlobal, string name, bool value)
		{
			Set(bGlobal, name, value ? "1" : "0");
		}

		private T GetObject<T>(bool bGlobal, string name) where T : class
		{
			string v = Get(bGlobal, name);
			return string.IsNullOrEmpty(v) ? null : JsonConvert.DeserializeObject<T>(v);
		}

		private void SetObject(bool bGlobal, string name, object value)
		{
			Set(bGlobal, name, value == null ? null : JsonConvert.SerializeObject(value));
		}
	}

	//=================================================================================================
	/// <summary>
	/// What data field databases receive: per-region result windows and forms left out.
	/// </summary>
	//=================================================================================================
	public class DataFilterCriteria
	{
		public class RegionCriteria
		{
			public string RegionGUID { get; set; }
			public int? ResultsWindowDays { get; set; }
		}

		public RegionCriteria[] Regions { get; set; }
		public string[] ExcludedForms { get; set; }
	}

	//=================================================================================================
	/// <summary>
	/// Progress of a background task as reported to clients (read from the task's Progress XML).
	/// </summary>
	//=================================================================================================
	public class OperationProgress
	{
		public long? TotalOperations { get; set; }
		public long? CompletedOperations { get; set; }
		public string TaskDescription { get; set; }
		public string SubtaskDescription { get; set; }
		public string ErrorMsg { get; set; }

		public OperationProgress()
		{
		}

		/// <summary>A progress of percentComplete out of 100.</summary>
		public OperationProgress(string taskDescription, int percentComplete, string subtaskDescription)
		{
			TaskDescription = taskDescription;
			SubtaskDescription = subtaskDescription;
			TotalOperations = 100;
			CompletedOperations = percentComplete;
		}
	}

	//=================================================================================================
	/// <summary>
	/// Progress of one step of a local operation, possibly part of a parent step.
	/// </summary>
	//=================================================================================================
	public class TaskProgress
	{
		private readonly List<string> m_Messages = new List<string>();

		public string Title { get; set; }
		public long TotalOperations { get; set; }
		public long CompletedOperations { get; set; }
		public TaskProgress Parent { get; private set; }
		public IEnumerable<string> Messages { get { return m_Messages; } }

		public TaskProgress(string title, long totalOperations, TaskProgress parent = null)
		{
			Title = title;
			TotalOperations = totalOperations;
			Parent = parent;
		}

		public TaskProgress CreateSubTask(string title, long totalOperations)
		{
			return new TaskProgress(title, totalOperations, this);
		}

		public void AddMessage(string message)
		{
			m_Messages.Add(message);
		}
	}

	//=================================================================================================
	/// <summary>
	/// The signature of a package or published table: apply order, user, time, affected region and
	/// the SHA-256 hash of the data, signed with the database's RSA private key (local setting
	/// "Private key", XML form) and checked with its public key ("Public key"). The text form
	/// (ToString / the string constructor) is JSON: {"Data":{...},"Signature":"base64"}.
	/// </summary>
	//=================================================================================================
	public class PackageSignature
	{
		public class SignatureData
		{
			public long ApplyOrder { get; set; }
			public string UserGUID { get; set; }
			public DateTime SignatureTime { get; set; }
			public string AffectedRegion { get; set; }
			public byte[] HashValue { get; set; }
		}

		public SignatureData Data { get; private set; }
		public string SignatureValue { get; private set; }

		public PackageSignature()
		{
			Data = new SignatureData();
		}

		public PackageSignature(string signatureText)
		{
			JObject obj = JObject.Parse(signatureText);
			Data = obj["Data"].ToObject<SignatureData>();
			Data.SignatureTime = DateTime.SpecifyKind(Data.SignatureTime.Kind == DateTimeKind.Local ? Data.SignatureTime.ToUniversalTime() : Data.SignatureTime, DateTimeKind.Utc);
			SignatureValue = (string)obj["Signature"];
		}

		public void Sign(string privateKey)
		{
			using (RSA rsa = RSA.Create())
			{
				rsa.FromXmlString(privateKey);
				SignatureValue = Convert.ToBase64String(rsa.SignData(GetSignedBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
			}
		}

		/// <summary>True when the signature was made with the private key of this public key.</summary>
		public bool Verify(string publicKey)
		{
			if (string.IsNullOrEmpty(SignatureValue) || string.IsNullOrEmpty(publicKey))
				return false;
			using (RSA rsa = RSA.Create())
			{
				rsa.FromXmlString(publicKey);
				return rsa.VerifyData(GetSignedBytes(), Convert.FromBase64String(SignatureValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}

		/// <summary>True when HashValue is the SHA-256 hash of data.</summary>
		public bool CheckHash(byte[] data)
		{
			return data != null && Data.HashValue != null && ComputeHash(data).SequenceEqual(Data.HashValue);
		}

		public static byte[] ComputeHash(byte[] data)
		{
			return SHA256.HashData(data);
		}

		public override string ToString()
		{
			JObject data = new JObject(
				new JProperty("ApplyOrder", Data.ApplyOrder),
				new JProperty("UserGUID", Data.UserGUID),
				new JProperty("SignatureTime", Data.SignatureTime.ToUniversalTime()),
				new JProperty("AffectedRegion", Data.AffectedRegion),
				new JProperty("HashValue", Data.HashValue == null ? null : Convert.ToBase64String(Data.HashValue)));
			return new JObject(new JProperty("Data", data), new JProperty("Signature", SignatureValue)).ToString(Formatting.None);
		}

		// The signed form does not depend on JSON formatting: the fields joined, the time in UTC ticks.
		private byte[] GetSignedBytes()
		{
			string text = string.Join("|",
				Data.ApplyOrder.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Data.UserGUID ?? "",
				Data.SignatureTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Data.AffectedRegion ?? "",
				Data.HashValue == null ? "" : Convert.ToBase64String(Data.HashValue));
			return Encoding.UTF8.GetBytes(text);
		}
	}
}
