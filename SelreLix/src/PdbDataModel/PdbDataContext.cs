using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CmnDatabaseExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdbDataModel.Entities;
using PdbLoginCommon;

namespace PdbDataModel
{
	using PDB_DB_TYPE = PdbLoginCommon.PdbSettings.PDB_DB_TYPE;
	using PdbClaims = PdbLoginCommon.PdbUserManagement.PdbClaims;

	//=================================================================================================
	/// <summary>
	/// EF6 configuration in code: the SQL Server provider over System.Data.SqlClient, and a fixed
	/// provider manifest token so EF never asks the server for its version.
	/// </summary>
	//=================================================================================================
	public class PdbDbConfiguration : DbConfiguration
	{
		private class FixedManifestTokenResolver : IManifestTokenResolver
		{
			public string ResolveManifestToken(DbConnection connection)
			{
				return "2012";
			}
		}

		public PdbDbConfiguration()
		{
			SetProviderServices("System.Data.SqlClient", System.Data.Entity.SqlServer.SqlProviderServices.Instance);
			SetProviderFactory("System.Data.SqlClient", SqlClientFactory.Instance);
			SetManifestTokenResolver(new FixedManifestTokenResolver());
			SetDatabaseInitializer<PdbDataContext>(null);
		}
	}

	//=================================================================================================
	/// <summary>
	/// The data context of a product database: an EF6 DbContext over its own open SqlConnection
	/// holding one transaction (Commit/Rollback; disposing without either rolls back). AsSqlProcessor
	/// gives a SqlProcessor on the same connection and transaction. With change tracking on, the
	/// changes it saves to the synchronised tables are recorded in _ChangeLog under the description
	/// given by AddChangeDescription.
	/// </summary>
	//=================================================================================================
	[DbConfigurationType(typeof(PdbDbConfiguration))]
	public partial class PdbDataContext : DbContext
	{
		/// <summary>Tables that packages change and publishing writes (values are stored in _ChangeLog and packages by name or number).</summary>
		public enum TABLE_ID
		{
			PdbConfig_Global = 1,
			PdbRegion = 2,
			PdbUserAccount = 3,
			PdbJob = 10,
			PdbJobEquipment = 11,
		}

		public class RegionInfo
		{
			public string GUID { get; set; }
			public string Name { get; set; }
		}

		/// <summary>The cross-regional pseudo region.</summary>
		public const string CrossRegionGUID = "REGION_CRS_____";

		private static readonly ConditionalWeakTable<SqlProcessor, PdbDataContext> s_ProcessorOwners = new ConditionalWeakTable<SqlProcessor, PdbDataContext>();

		private readonly SqlConnection m_Connection;
		private SqlTransaction m_Transaction;
		private readonly IPdbSchema m_Schema;
		private bool m_bTrackChanges;
		private string m_ChangeDescription;

		static PdbDataContext()
		{
			Database.SetInitializer<PdbDataContext>(null);
		}

		/// <summary>
		/// Opens the connection and, unless bNoTransaction, begins the context's transaction.
		/// </summary>
		/// <param name="connectionString">The database.</param>
		/// <param name="schema">The schema to work with; null for the current schema of this build.</param>
		/// <param name="bNoTransaction">True to run without a transaction of the context's own.</param>
		/// <param name="bRemoteClient">True on the server side: commands time out after 120 seconds (else one day).</param>
		/// <param name="bSerializable">True for a serializable transaction, false for read committed (writers are then serialised by AcquirePackageLock).</param>
		/// <param name="bTrackChanges">Initial state of change tracking (see EnableChangeTracking).</param>
		public PdbDataContext(SqlConnectionString connectionString, IPdbSchema schema, bool bNoTransaction, bool bRemoteClient, bool bSerializable, bool bTrackChanges)
			: base(OpenConnection(connectionString), true)
		{
			m_Connection = (SqlConnection)Database.Connection;
			m_Schema = schema ?? PdbSchema.GetDefaultSchema(0);
			m_bTrackChanges = bTrackChanges;
			Database.CommandTimeout = bRemoteClient ? 120 : 86400;
			Configuration.LazyLoadingEnabled = false;
			Configuration.ProxyCreationEnabled = false;
			if (!bNoTransaction)
			{
				m_Transaction = m_Connection.BeginTransaction(bSerializable ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
				Database.UseTransaction(m_Transaction);
			}
		}

		private static SqlConnection OpenConnection(SqlConnectionString connectionString)
		{
			SqlConnection connection = new SqlConnection(connectionString.Full);
			connection.Open();
			return connection;
		}

		//-- Entity sets ----------------------------------------------------------------------------------

		public DbSet<_PackageHistoryEntry> _PackageHistory { get; set; }
		public DbSet<_ActivePackageEntry> _ActivePackages { get; set; }
		public DbSet<_UnresolvedConflictEntry> _UnresolvedConflicts { get; set; }
		public DbSet<_ActiveSessionEntry> _ActiveSessions { get; set; }
		public DbSet<_ActiveSessionDataEntry> _ActiveSessionData { get; set; }
		public DbSet<_SyncStatisticsEntry> _SyncStatistics { get; set; }
		public DbSet<_ChangeLogEntry> _ChangeLog { get; set; }
		public DbSet<PdbUserAccount> PdbUserAccounts { get; set; }
		public DbSet<PdbRegion> PdbRegions { get; set; }
		public DbSet<PdbSynchTrack> PdbSynchTracks { get; set; }
		public DbSet<PdbConfigGlobal> PdbConfigGlobals { get; set; }

		//-- Transaction ----------------------------------------------------------------------------------

		public void Commit()
		{
			if (m_Transaction != null)
			{
				m_Transaction.Commit();
				EndTransaction();
			}
		}

		/// <summary>Rolls back; nothing to do when the server has already ended the transaction.</summary>
		public void Rollback()
		{
			if (m_Transaction != null)
			{
				if (m_Transaction.Connection != null)
					m_Transaction.Rollback();
				EndTransaction();
			}
		}

		private void EndTransaction()
		{
			m_Transaction.Dispose();
			m_Transaction = null;
			Database.UseTransaction(null);
		}

		/// <summary>
		/// Blocks other writers of packages (and other callers of this method) until this context's
		/// transaction ends: it updates the single row of _PackageLock, whose row lock is held to the
		/// end of the transaction.
		/// </summary>
		public void AcquirePackageLock()
		{
			Database.ExecuteSqlCommand("UPDATE _PackageLock SET LockCount = LockCount + 1 WHERE LockID = 1;");
		}

		/// <summary>
		/// A SqlProcessor on this context's connection and transaction. Disposing it leaves both open;
		/// the context's Commit/Rollback ends the transaction.
		/// </summary>
		public SqlProcessor AsSqlProcessor()
		{
			SqlProcessor sp = new SqlProcessor(m_Connection, m_Transaction);
			s_ProcessorOwners.AddOrUpdate(sp, this);
			return sp;
		}

		/// <summary>The context a processor came from (AsSqlProcessor), or null.</summary>
		internal static PdbDataContext GetOwner(SqlProcessor sp)
		{
			PdbDataContext db;
			return s_ProcessorOwners.TryGetValue(sp, out db) ? db : null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Rollback();
			base.Dispose(disposing);
		}

		//-- Schema and identity --------------------------------------------------------------------------

		public IPdbSchema Schema
		{
			get { return m_Schema; }
		}

		public Guid GetDatabaseID()
		{
			return Guid.Parse(GetLocalSetting("Sync database ID"));
		}

		public void GetSchema(out int mainSchema, out int syncSchema, out int procSchema)
		{
			mainSchema = ParseInt(GetLocalSetting("Main Schema"));
			syncSchema = ParseInt(GetLocalSetting("Sync Schema"));
			procSchema = ParseInt(GetLocalSetting("Proc Schema"));
		}

		public PDB_DB_TYPE DatabaseType
		{
			get
			{
				string type = GetLocalSetting("This DB Is Type");
				if (type == null)
					throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The database type is not configured!");
				return (PDB_DB_TYPE)int.Parse(type);
			}
		}

		private static int ParseInt(string value)
		{
			int result;
			return int.TryParse(value, out result) ? result : 0;
		}

		//-- Settings -------------------------------------------------------------------------------------

		public string GetLocalSetting(string name)
		{
			return Database.SqlQuery<string>("SELECT Value FROM PdbConfig_Local WHERE Name = @name;", NameParameter(name)).SingleOrDefault();
		}

		public void SetLocalSetting(string name, string value)
		{
			Database.ExecuteSqlCommand(UpsertSettingSql("PdbConfig_Local"), NameParameter(name), ValueParameter(value));
		}

		public string GetGlobalSetting(string name)
		{
			return Database.SqlQuery<string>("SELECT Value FROM PdbConfig_Global WHERE Name = @name;", NameParameter(name)).SingleOrDefault();
		}

		/// <summary>Writes a global setting; with change tracking on, the change is logged.</summary>
		public void SetGlobalSetting(string name, string value)
		{
			string oldValue = GetGlobalSetting(name);
			Database.ExecuteSqlCommand(UpsertSettingSql("PdbConfig_Global"), NameParameter(name), ValueParameter(value));
			if (m_bTrackChanges)
				RecordGlobalSettingChange(name, oldValue, value);
		}

		/// <summary>
		/// The administrative options, kept in global settings by PdbSettings.ReadAdminOptions and
		/// WriteAdminOptions. With change tracking on, the settings that change are logged.
		/// </summary>
		public PdbAdminOptions AdminOptions
		{
			get
			{
				using (SqlProcessor sp = AsSqlProcessor())
				{
					return PdbSettings.ReadAdminOptions(sp);
				}
			}
			set
			{
				TrackGlobalSettings(() =>
				{
					using (SqlProcessor sp = AsSqlProcessor())
					{
						PdbSettings.WriteAdminOptions(sp, value);
					}
				});
			}
		}

		/// <summary>Runs write; with change tracking on, logs each global setting it changed.</summary>
		internal void TrackGlobalSettings(Action write)
		{
			if (!m_bTrackChanges)
			{
				write();
				return;
			}
			Dictionary<string, string> before = ReadGlobalSettings();
			write();
			foreach (var kv in ReadGlobalSettings())
			{
				string oldValue;
				if (!before.TryGetValue(kv.Key, out oldValue) || oldValue != kv.Value)
					RecordGlobalSettingChange(kv.Key, before.ContainsKey(kv.Key) ? oldValue : null, kv.Value);
			}
		}

		private Dictionary<string, string> ReadGlobalSettings()
		{
			return PdbConfigGlobals.AsNoTracking().ToArray().ToDictionary(c => c.Name, c => c.Value, StringComparer.OrdinalIgnoreCase);
		}

		internal static string UpsertSettingSql(string table)
		{
			return string.Format(
@"IF( EXISTS(SELECT * FROM {0} WHERE Name = @name) )
BEGIN
  UPDATE {0} SET Value = @value WHERE Name = @name;
END
ELSE
BEGIN
  INSERT INTO {0}(Name, Value) VALUES (@name, @value);
END;", table);
		}

		internal static SqlParameter NameParameter(string name)
		{
			return new SqlParameter("@name", SqlDbType.NVarChar, 100) { Value = name };
		}

		internal static SqlParameter ValueParameter(string value)
		{
			return new SqlParameter("@value", SqlDbType.NVarChar, -1) { Value = (object)value ?? DBNull.Value };
		}

		//-- Regions --------------------------------------------------------------------------------------

		public RegionInfo[] GetAvailableRegions()
		{
			return PdbRegions.AsNoTracking().OrderBy(r => r.Name).AsEnumerable()
				.Select(r => new RegionInfo { GUID = r.RegionGUID, Name = r.Name }).ToArray();
		}

		/// <summary>
		/// The available regions the active user may retrieve: all of them, unless the account's
		/// permissions (PermissionsInfoStr, the JSON of PdbUserManagement.PdbUserPermissionsInfo)
		/// restrict retrieval to its AllowedRetrievalRegions.
		/// </summary>
		public RegionInfo[] GetAllowedRetrievalRegions()
		{
			RegionInfo[] regions = GetAvailableRegions();
			string userGUID = PdbClaims.ActiveUserGUID;
			string permissions = PdbUserAccounts.AsNoTracking().Where(u => u.UserGUID == userGUID).Select(u => u.PermissionsInfoStr).SingleOrDefault();
			if (!string.IsNullOrEmpty(permissions))
			{
				var info = JsonConvert.DeserializeObject<PdbUserManagement.PdbUserPermissionsInfo>(permissions);
				if (info.RestrictDatabaseRetrieval)
					regions = regions.Where(r => info.AllowedRetrievalRegions.Contains(r.GUID)).ToArray();
			}
			return regions;
		}

		/// <summary>Local "Published regions": the regions this copy was published with.</summary>
		public string[] GetOriginalPublishedRegions()
		{
			return ParseSelectedRegionString(GetLocalSetting("Published regions")).ToArray();
		}

		/// <summary>Local "Active regions"; without that setting (a master) every available region.</summary>
		public string[] GetActiveRegions()
		{
			string active = GetLocalSetting("Active regions");
			if (active == null)
				return PdbRegions.AsNoTracking().Select(r => r.RegionGUID).ToArray();
			return ParseSelectedRegionString(active).ToArray();
		}

		/// <summary>Adds to the active regions (all available ones while the setting is missing).</summary>
		public void AddActiveRegions(IEnumerable<string> regions)
		{
			IEnumerable<string> active = GetActiveRegions();
			SetLocalSetting("Active regions", MakeSelectedRegionString(active.Union(regions, StringComparer.OrdinalIgnoreCase).ToList()));
		}

		/// <summary>Region GUIDs joined with ';' (null for null).</summary>
		public static string MakeSelectedRegionString(IEnumerable<string> regions)
		{
			return regions == null ? null : string.Join(";", regions);
		}

		public static IEnumerable<string> ParseSelectedRegionString(string regions)
		{
			if (string.IsNullOrEmpty(regions))
				return new string[0];
			return regions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToArray();
		}

		//-- Accounts -------------------------------------------------------------------------------------

		/// <summary>
		/// Why the password does not meet the configured password rules (PdbUserManagement.GetPasswordDeficiency
		/// with this database's options), or null. The same rules apply to self changes and to changes by an administrator.
		/// </summary>
		public string GetPasswordDeficiencyIfConfigured(PdbUserAccount account, string password, bool selfChange)
		{
			return PdbUserManagement.GetPasswordDeficiency(AdminOptions, password, account.UserNameClearText, account.FullNameClearText, null);
		}

		//-- Change tracking ------------------------------------------------------------------------------

		/// <summary>Turns the recording of saved changes in _ChangeLog on or off.</summary>
		public void EnableChangeTracking(bool bEnable)
		{
			m_bTrackChanges = bEnable;
		}

		/// <summary>The description stored with the changes recorded from now on (null for none).</summary>
		public void AddChangeDescription(string description)
		{
			m_ChangeDescription = description;
		}

		public override int SaveChanges()
		{
			List<_ChangeLogEntry> changes = CollectChanges();
			int result = base.SaveChanges();
			WriteChangeLog(changes);
			return result;
		}

		public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
		{
			List<_ChangeLogEntry> changes = CollectChanges();
			int result = await base.SaveChangesAsync(cancellationToken);
			WriteChangeLog(changes);
			return result;
		}

		// The row images of the tracked entities of synchronised tables that SaveChanges will write.
		private List<_ChangeLogEntry> CollectChanges()
		{
			List<_ChangeLogEntry> changes = new List<_ChangeLogEntry>();
			if (!m_bTrackChanges)
				return changes;
			ChangeTracker.DetectChanges();
			PdbSchema schema = m_Schema as PdbSchema;
			foreach (DbEntityEntry entry in ChangeTracker.Entries().ToArray())
			{
				if (entry.State != EntityState.Added && entry.State != EntityState.Modified && entry.State != EntityState.Deleted)
					continue;
				TableOps ops = schema?.FindTableOps(entry.Entity.GetType());
				if (ops == null)
					continue;
				JObject oldImage = (entry.State == EntityState.Added) ? null : MakeImage(ops, name => entry.OriginalValues[name]);
				JObject newImage = (entry.State == EntityState.Deleted) ? null : MakeImage(ops, name => entry.CurrentValues[name]);
				JObject image = newImage ?? oldImage;
				changes.Add(NewChangeLogEntry(ops.TableID, new JObject(ops.KeyColumns.Select(k => new JProperty(k, image[k]))), oldImage, newImage));
			}
			return changes;
		}

		private static JObject MakeImage(TableOps ops, Func<string, object> getValue)
		{
			return new JObject(ops.Columns.Select(c => new JProperty(c.Key, getValue(c.Value.Name) == null ? JValue.CreateNull() : JToken.FromObject(getValue(c.Value.Name)))));
		}

		private _ChangeLogEntry NewChangeLogEntry(TABLE_ID tableID, JObject key, JObject oldImage, JObject newImage)
		{
			return new _ChangeLogEntry
			{
				ChangeTime = DateTime.UtcNow,
				UserGUID = PdbClaims.ActiveUserGUID,
				Description = m_ChangeDescription,
				TableID = (int)tableID,
				KeyData = key.ToString(Formatting.None),
				OldData = oldImage?.ToString(Formatting.None),
				NewData = newImage?.ToString(Formatting.None),
			};
		}

		private void WriteChangeLog(IEnumerable<_ChangeLogEntry> changes)
		{
			foreach (_ChangeLogEntry change in changes)
			{
				Database.ExecuteSqlCommand(
@"INSERT INTO _ChangeLog(ChangeTime, UserGUID, Description, TableID, KeyData, OldData, NewData)
VALUES (@changeTime, @userGUID, @description, @tableID, @keyData, @oldData, @newData);",
					new SqlParameter("@changeTime", SqlDbType.DateTime) { Value = change.ChangeTime },
					new SqlParameter("@userGUID", SqlDbType.NVarChar, 50) { Value = (object)change.UserGUID ?? DBNull.Value },
					new SqlParameter("@description", SqlDbType.NVarChar, -1) { Value = (object)change.Description ?? DBNull.Value },
					new SqlParameter("@tableID", SqlDbType.Int) { Value = change.TableID },
					new SqlParameter("@keyData", SqlDbType.NVarChar, -1) { Value = change.KeyData },
					new SqlParameter("@oldData", SqlDbType.NVarChar, -1) { Value = (object)change.OldData ?? DBNull.Value },
					new SqlParameter("@newData", SqlDbType.NVarChar, -1) { Value = (object)change.NewData ?? DBNull.Value });
			}
		}

		internal void RecordGlobalSettingChange(string name, string oldValue, string newValue)
		{
			WriteChangeLog(new[] { NewChangeLogEntry(TABLE_ID.PdbConfig_Global,
				new JObject(new JProperty("Name", name)),
				oldValue == null ? null : new JObject(new JProperty("Name", name), new JProperty("Value", oldValue)),
				new JObject(new JProperty("Name", name), new JProperty("Value", newValue))) });
		}
	}
}
