/*
 * Declares the entity classes for the package, session, sync, configuration, user-account and
 * product tables. Package rows (_PackageHistory, _ActivePackages, _ActiveSessionData) pair the
 * bytes made by Package.ToPackageData with a signature string. PdbDataContext reads and writes
 * these rows with raw SQL and with EF6. The user account also holds the password hashing:
 * SetLocalAccountPassword writes a self-describing hash string, and CheckPassword splits that
 * string to recompute the hash with the same algorithm, salt and iteration count. JSON-backed
 * properties (VersionInfo and the external logins) are rebuilt from their string columns each time
 * they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using PdbLoginCommon;

namespace PdbDataModel.Entities
{
	//=================================================================================================
	/// <summary>
	/// The entities of the schema tables. Table, key and column names come from the attributes, which
	/// both EF6 and CmnDatabaseExt.SqlProcessor (SqlQueryEx, UpsertNow) read. [NotMapped] properties
	/// are other views of mapped storage and are not columns.
	/// </summary>
	//=================================================================================================

	[Table("_PackageHistory")]
	public class _PackageHistoryEntry
	{
		/// <summary>
		/// The database does not generate this key, so the package keeps its own ID; ApplyPackage
		/// skips any package whose ID is already in the history.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public Guid PackageID { get; set; }
		/// <summary>
		/// This is a long here but an int in _ActivePackages and _ActiveSessionData; PdbDataContext
		/// reads the history maximum as long? and the active maximum as int?.
		/// </summary>
		public long ApplyOrder { get; set; }
		public byte[] PackageData { get; set; }
		public string Signature { get; set; }
		public DateTime SignatureTime { get; set; }
		/// <summary>
		/// GetLatestMasterPackageAsync treats a null or empty AffectedRegion as matching every
		/// region filter, the same as the cross-regional GUID.
		/// </summary>
		public string AffectedRegion { get; set; }
		public string Description { get; set; }
		public string UserGUID { get; set; }
	}

	[Table("_ActivePackages")]
	public class _ActivePackageEntry
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public Guid PackageID { get; set; }
		/// <summary>
		/// PackageLocalChanges numbers these packages as MAX + 1, so the first one gets 1 on an
		/// empty table.
		/// </summary>
		public int ApplyOrder { get; set; }
		public byte[] PackageData { get; set; }
		public string Signature { get; set; }
	}

	[Table("_UnresolvedConflicts")]
	public class _UnresolvedConflictEntry
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public Guid PackageID { get; set; }
		/// <summary>
		/// Compressed package with the same ID that holds only the changes that failed to apply;
		/// ReapplyUnresolvedChanges rewrites it, or deletes the row once nothing is left.
		/// </summary>
		public byte[] UnappliedData { get; set; }
	}

	[Table("_ActiveSessions")]
	public class _ActiveSessionEntry
	{
		/// <summary>
		/// This is an identity column; StartSession reads the generated value back after
		/// SaveChanges.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public long SessionID { get; set; }
		public string UserGUID { get; set; }
		public string Comments { get; set; }
		public DateTime LastActiveTime { get; set; }
		/// <summary>
		/// Null while the session is open; CheckSession sets it, and from then on the session
		/// counts as finalized and GetOpenSessions no longer lists it.
		/// </summary>
		public DateTime? CompletedTime { get; set; }
	}

	[Table("_ActiveSessionData")]
	public class _ActiveSessionDataEntry
	{
		/// <summary>
		/// The composite key (SessionID, ApplyOrder) allows one package per apply order in each
		/// session; Column(Order) gives EF6 the order of the key parts.
		/// </summary>
		[Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
		public long SessionID { get; set; }
		[Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int ApplyOrder { get; set; }
		public byte[] PackageData { get; set; }
		public string Signature { get; set; }
	}

	[Table("_SyncStatistics")]
	public class _SyncStatisticsEntry
	{
		public class VersionInfoData
		{
			public string ServerVersion { get; set; }
			public string ClientVersion { get; set; }
			public string MainAppVersion { get; set; }
			public string SqlEngineVersion { get; set; }
			public string OsUser { get; set; }
		}

		[Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public long SyncID { get; set; }

		/// <summary>The stored (JSON) form of VersionInfo: column VersionInfo.</summary>
		[Column("VersionInfo")]
		public string VersionInfoJson { get; set; }

		/// <summary>
		/// Each read deserializes anew, so changing a field of the returned object has no effect
		/// until the object is assigned back.
		/// </summary>
		[NotMapped, JsonIgnore]
		public VersionInfoData VersionInfo
		{
			get { return VersionInfoJson == null ? null : JsonConvert.DeserializeObject<VersionInfoData>(VersionInfoJson); }
			// Assigning null stores a null column; the getter then returns null.
			set { VersionInfoJson = (value == null ? null : JsonConvert.SerializeObject(value)); }
		}

		public string UserGUID { get; set; }
		public string SelectedRegions { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime? EndTime { get; set; }
		public string ErrorMessage { get; set; }
		public long BytesPushed { get; set; }
		public long BytesPulled { get; set; }
	}

	/// <summary>
	/// One local change recorded by a change-tracking PdbDataContext: the table, the key and the
	/// row images before and after (JSON objects of column values; Old is null for an insert, New
	/// is null for a delete).
	/// </summary>
	[Table("_ChangeLog")]
	public class _ChangeLogEntry
	{
		/// <summary>
		/// An identity column, so it grows with each change; PackageLocalChanges reads the log in
		/// this order and deletes every row up to the last ID it packaged.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
		public long ChangeID { get; set; }
		public DateTime ChangeTime { get; set; }
		public string UserGUID { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// This holds the integer value of PdbDataContext.TABLE_ID.
		/// </summary>
		public int TableID { get; set; }
		/// <summary>
		/// KeyData is always parsed as a JSON object; OldData or NewData may be null (for an insert
		/// or a delete).
		/// </summary>
		public string KeyData { get; set; }
		public string OldData { get; set; }
		public string NewData { get; set; }
	}

	[Table("PdbConfig_Global")]
	public class PdbConfigGlobal
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public string Name { get; set; }
		public string Value { get; set; }
	}

	[Table("PdbRegion")]
	public class PdbRegion
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public string RegionGUID { get; set; }
		public string Name { get; set; }
	}

	[Table("PdbSynchTrack")]
	public class PdbSynchTrack
	{
		/// <summary>
		/// The key is the pair (SynchGUID, RegionGUID), so one sync can have a row for each region.
		/// </summary>
		[Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
		public string SynchGUID { get; set; }
		[Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
		public string RegionGUID { get; set; }
		public DateTime Date { get; set; }
		public DateTime EndDate { get; set; }
		public string UserGUID { get; set; }
	}

	//=================================================================================================
	/// <summary>
	/// A user account. Every XClearText property is the same storage as X (the columns hold clear
	/// text), so code that reads one and writes the other stays consistent. The password is kept
	/// only as a salted PBKDF2 hash (PasswordHash, checked by CheckPassword).
	/// </summary>
	//=================================================================================================
	[Table("PdbUserAccount")]
	public class PdbUserAccount
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public string UserGUID { get; set; }
		public string UserName { get; set; }
		public string FullName { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// These int? flags count null as 0; see UserMustChangePassword below.
		/// </summary>
		public int? Privilege { get; set; }
		public int? bUserMustChange { get; set; }
		public int? bUserCannotChange { get; set; }
		public int? bAccountDisabled { get; set; }
		public int? bIsDel { get; set; }
		public string DeleteInfo { get; set; }
		public string RegionGuid { get; set; }
		public DateTime? RegionDate { get; set; }
		public string PhoneNo { get; set; }
		public string Email { get; set; }
		public string CustomInfo1 { get; set; }
		public string CustomInfo2 { get; set; }
		public string CustomInfo3 { get; set; }
		public int? FeatureMask { get; set; }
		public int? LoggingLevel { get; set; }
		public DateTime? LoggingLevelSetTime { get; set; }
		public string PermissionsInfoStr { get; set; }
		public DateTime? DateModified { get; set; }
		public DateTime? DateCreated { get; set; }
		public string LastModBy { get; set; }
		public string CreatorGuid { get; set; }
		public int? StatFlg { get; set; }
		/// <summary>
		/// Format is "algorithm$iterations$base64 salt$base64 hash", as written by
		/// SetLocalAccountPassword.
		/// </summary>
		public string PasswordHash { get; set; }
		public DateTime? PasswordTime { get; set; }
		public string SecurityStamp { get; set; }
		[Column("ExternalLogins")]
		public string ExternalLoginsJson { get; set; }

		[NotMapped, JsonIgnore] public string UserNameClearText { get { return UserName; } set { UserName = value; } }
		[NotMapped, JsonIgnore] public string FullNameClearText { get { return FullName; } set { FullName = value; } }
		[NotMapped, JsonIgnore] public string DescriptionClearText { get { return Description; } set { Description = value; } }
		[NotMapped, JsonIgnore] public string PhoneNoClearText { get { return PhoneNo; } set { PhoneNo = value; } }
		[NotMapped, JsonIgnore] public string EmailClearText { get { return Email; } set { Email = value; } }
		[NotMapped, JsonIgnore] public string CustomInfo1ClearText { get { return CustomInfo1; } set { CustomInfo1 = value; } }
		[NotMapped, JsonIgnore] public string CustomInfo2ClearText { get { return CustomInfo2; } set { CustomInfo2 = value; } }
		[NotMapped, JsonIgnore] public string CustomInfo3ClearText { get { return CustomInfo3; } set { CustomInfo3 = value; } }

		/// <summary>
		/// Both null and 0 read as false; any non-zero value reads as true.
		/// </summary>
		[NotMapped, JsonIgnore] public bool UserMustChangePassword { get { return (bUserMustChange ?? 0) != 0; } }
		[NotMapped, JsonIgnore] public bool UserCannotChangePassword { get { return (bUserCannotChange ?? 0) != 0; } }

		/// <summary>
		/// Stores a new salted hash of the password ("PBKDF2-SHA256$iterations$salt$hash"; with
		/// weak security compatibility the older "PBKDF2-SHA1" form). Clears the must-change flag
		/// and renews the security stamp.
		/// </summary>
		public void SetLocalAccountPassword(string password, bool weakSecurityCompatible)
		{
			// The algorithm name is stored in the hash string, so CheckPassword later picks the
			// same algorithm.
			string algorithm = weakSecurityCompatible ? "PBKDF2-SHA1" : "PBKDF2-SHA256";
			// The iteration count is stored in each hash, so changing this value affects only
			// hashes written from now on.
			int iterations = 10000;
			// A fresh salt on each call gives the same password a different hash string every
			// time.
			byte[] salt = RandomNumberGenerator.GetBytes(16);
			byte[] hash = ComputeHash(algorithm, password, salt, iterations);
			// With a 16-byte salt and a 32-byte hash, the string is "PBKDF2-SHA256$10000$"
			// followed by 24 base64 characters, "$", and 44 base64 characters; '$' is not a base64
			// character, so Split('$') gives exactly four parts.
			PasswordHash = string.Format("{0}${1}${2}${3}", algorithm, iterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
			PasswordTime = DateTime.UtcNow;
			bUserMustChange = 0;
			// Renewing the stamp after a password change makes claims issued with the old stamp
			// stop matching.
			UpdateSecurityInfo();
		}

		/// <summary>True when the password matches the stored hash; false with no password set.</summary>
		public bool CheckPassword(string password)
		{
			// An empty password is still hashed and compared; only a null password is rejected
			// here.
			if (string.IsNullOrEmpty(PasswordHash) || password == null)
				return false;
			string[] parts = PasswordHash.Split('$');
			if (parts.Length != 4)
				return false;
			// A malformed salt, hash or iteration count throws FormatException here instead of
			// returning false.
			byte[] expected = Convert.FromBase64String(parts[3]);
			byte[] actual = ComputeHash(parts[0], password, Convert.FromBase64String(parts[2]), int.Parse(parts[1]));
			// The comparison takes the same time whatever the content, and returns false when the
			// lengths differ.
			return CryptographicOperations.FixedTimeEquals(expected, actual);
		}

		/// <summary>A new security stamp: claims issued before it no longer match the account.</summary>
		public void UpdateSecurityInfo()
		{
			SecurityStamp = Guid.NewGuid().ToString();
		}

		public IEnumerable<PdbUserManagement.PdbExternalLogin> GetExternalLogins()
		{
			// Returns an empty sequence, never null, when no logins are stored.
			if (string.IsNullOrEmpty(ExternalLoginsJson))
				return Enumerable.Empty<PdbUserManagement.PdbExternalLogin>();
			return JsonConvert.DeserializeObject<PdbUserManagement.PdbExternalLogin[]>(ExternalLoginsJson);
		}

		public void SetExternalLogins(PdbUserManagement.PdbExternalLogin[] logins)
		{
			// Null clears the column, while an empty array is stored as "[]"; both read back as an
			// empty sequence.
			ExternalLoginsJson = (logins == null ? null : JsonConvert.SerializeObject(logins));
		}

		private static byte[] ComputeHash(string algorithm, string password, byte[] salt, int iterations)
		{
			// The name is compared by ordinal, so only the exact "PBKDF2-SHA1" selects SHA-1; any
			// other name, including an unknown one, uses SHA-256.
			HashAlgorithmName hashName = algorithm.Equals("PBKDF2-SHA1", StringComparison.Ordinal) ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
			// The output is always 32 bytes, whichever hash is chosen, which matches the
			// 44-character stored hash.
			return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, hashName, 32);
		}
	}
}

namespace PdbDataModel.Entities.Schema177
{
	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	//=================================================================================================
	/// <summary>
	/// Product data tables (a job and its equipment) that packages change and publishing writes.
	/// </summary>
	//=================================================================================================
	[Table("PdbJob")]
	public class PdbJob
	{
		/// <summary>
		/// The database does not generate this key; the caller supplies the job's GUID.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public Guid JobGUID { get; set; }
		public string RegionGUID { get; set; }
		public string JobName { get; set; }
		public string Description { get; set; }
		public DateTime DateModified { get; set; }
	}

	[Table("PdbJobEquipment")]
	public class PdbJobEquipment
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public Guid EquipmentGUID { get; set; }
		/// <summary>
		/// A plain column naming the owning job; the class declares no navigation property.
		/// </summary>
		public Guid JobGUID { get; set; }
		public string RegionGUID { get; set; }
		public string EquipmentName { get; set; }
		public int Quantity { get; set; }
	}
}
