using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CmnDatabaseExt;
using PdbDataModel.ChangePackager;
using PdbDataModel.Entities;
using PdbLoginCommon;

namespace PdbDataModel
{
	using PDB_PRIVILEGE_LEVEL = PdbLoginCommon.PdbUserManagement.PDB_PRIVILEGE_LEVEL;

	public partial class PdbDataContext
	{
		//=================================================================================================
		/// <summary>
		/// Schema objects: the row types of the table types, and the stored procedures.
		/// </summary>
		//=================================================================================================
		public static class DDL
		{
			/// <summary>A row of [dbo].[_pdbtype_DbStringList].</summary>
			public class DbStringList
			{
				public string Value { get; set; }
			}

			/// <summary>A row of [dbo].[_pdbtype_DbGuidList].</summary>
			public class DbGuidList
			{
				public Guid Value { get; set; }
			}

			/// <summary>
			/// Rebuilds the stored procedures of a schema. The schemas of this build define no stored
			/// procedures (all SQL is sent by the code), so there is nothing to drop or create.
			/// </summary>
			public static void UpdateProcedures(SqlProcessor sp, IPdbSchema schema, bool isMaster)
			{
			}
		}

		//-- Settings on a processor ----------------------------------------------------------------------

		internal static string GetSetting(SqlProcessor sp, bool bGlobal, string name)
		{
			return bGlobal ? PdbSettings.GetGlobalSetting(sp, name) : PdbSettings.GetLocalSetting(sp, name);
		}

		internal static void SetSetting(SqlProcessor sp, bool bGlobal, string name, string value)
		{
			if (bGlobal)
				PdbSettings.SetGlobalSetting(sp, name, value);
			else
				PdbSettings.SetLocalSetting(sp, name, value);
		}

		/// <summary>The named global and local settings (null values for missing ones).</summary>
		public static DatabaseCfgValues ReadDatabaseSettings(SqlProcessor sp, string[] globalValues, string[] localValues)
		{
			DatabaseCfgValues values = new DatabaseCfgValues();
			values.GlobalValues = (globalValues ?? new string[0]).Select(n => new KeyValuePair<string, string>(n, GetSetting(sp, true, n))).ToArray();
			values.LocalValues = (localValues ?? new string[0]).Select(n => new KeyValuePair<string, string>(n, GetSetting(sp, false, n))).ToArray();
			return values;
		}

		/// <summary>
		/// Writes global and local settings. When the processor comes from a context that tracks
		/// changes, the global ones are logged as changes.
		/// </summary>
		public static void WriteDatabaseSettings(SqlProcessor sp, KeyValuePair<string, string>[] globalValues, KeyValuePair<string, string>[] localValues)
		{
			Action write = () =>
			{
				foreach (var kv in globalValues ?? new KeyValuePair<string, string>[0])
					SetSetting(sp, true, kv.Key, kv.Value);
				foreach (var kv in localValues ?? new KeyValuePair<string, string>[0])
					SetSetting(sp, false, kv.Key, kv.Value);
			};
			PdbDataContext owner = GetOwner(sp);
			if (owner != null)
				owner.TrackGlobalSettings(write);
			else
				write();
		}

		public static IEnumerable<RegionInfo> GetAvailableRegions(SqlProcessor sp)
		{
			return sp.SqlQueryEx<PdbRegion>("SELECT {ALL} FROM {TABLE} ORDER BY Name")
				.Select(r => new RegionInfo { GUID = r.RegionGUID, Name = r.Name }).ToArray();
		}

		//-- Database setup -------------------------------------------------------------------------------

		/// <summary>A new RSA key pair: local "Private key" and "Public key" (XML form).</summary>
		public static void CreateNewMasterKeyPair(SqlProcessor sp)
		{
			using (RSA rsa = RSA.Create(2048))
			{
				SetSetting(sp, false, "Private key", rsa.ToXmlString(true));
				SetSetting(sp, false, "Public key", rsa.ToXmlString(false));
			}
		}

		public static void AddDefaultUserAccount(SqlProcessor sp, string userName, string password, PDB_PRIVILEGE_LEVEL privilege, string description)
		{
			DateTime utcNow = DateTime.UtcNow;
			PdbUserAccount account = new PdbUserAccount
			{
				UserGUID = PdbSettings.MakeGuid(),
				UserName = userName,
				FullName = userName,
				Description = description,
				Privilege = (int)privilege,
				bUserMustChange = 0,
				bUserCannotChange = 0,
				bAccountDisabled = 0,
				bIsDel = 0,
				PhoneNo = "",
				Email = "",
				CustomInfo1 = "",
				CustomInfo2 = "",
				CustomInfo3 = "",
				FeatureMask = 0,
				LoggingLevel = log4net.Core.Level.Info.Value,
				LoggingLevelSetTime = utcNow,
				DateModified = utcNow,
				DateCreated = utcNow,
			};
			account.LastModBy = account.UserGUID;
			account.CreatorGuid = account.UserGUID;
			account.SetLocalAccountPassword(password, GetSetting(sp, true, "Weak Security Compat") == "1");
			sp.UpsertNow(account);
		}

		/// <summary>Forgets the recorded local changes.</summary>
		public static void ClearChangeHistory(SqlProcessor sp)
		{
			sp.ExecuteSqlWithAbort("DELETE FROM _ChangeLog;");
		}

		/// <summary>
		/// Adds the first package of the history (no changes, cross-regional), signed with the
		/// database's private key, so that the history of a new master is never empty.
		/// </summary>
		public static void AddBasePackage(SqlProcessor sp)
		{
			Package package = new Package { Description = "Base package" };
			byte[] data = package.ToPackageData();
			PackageSignature signature = new PackageSignature();
			signature.Data.ApplyOrder = 1;
			signature.Data.UserGUID = "";
			signature.Data.SignatureTime = DateTime.UtcNow;
			signature.Data.AffectedRegion = CrossRegionGUID;
			signature.Data.HashValue = PackageSignature.ComputeHash(data);
			signature.Sign(GetSetting(sp, false, "Private key"));
			sp.ExecuteSqlWithAbort(InsertHistorySql, MakeHistoryParameters(package.PackageID, signature, data, package.Description));
		}

		/// <summary>Appends a package to _PackageHistory; its parameters come from MakeHistoryParameters.</summary>
		internal const string InsertHistorySql =
@"INSERT INTO _PackageHistory(PackageID, ApplyOrder, PackageData, Signature, SignatureTime, AffectedRegion, Description, UserGUID)
VALUES (@packageID, @applyOrder, @packageData, @signature, @signatureTime, @affectedRegion, @description, @userGUID);";

		internal static SqlParameter[] MakeHistoryParameters(Guid packageID, PackageSignature signature, byte[] data, string description)
		{
			return new SqlParameter[] {
				new SqlParameter("@packageID", SqlDbType.UniqueIdentifier) { Value = packageID },
				new SqlParameter("@applyOrder", SqlDbType.BigInt) { Value = signature.Data.ApplyOrder },
				new SqlParameter("@packageData", SqlDbType.VarBinary, -1) { Value = data },
				new SqlParameter("@signature", SqlDbType.NVarChar, -1) { Value = signature.ToString() },
				new SqlParameter("@signatureTime", SqlDbType.DateTime) { Value = signature.Data.SignatureTime },
				new SqlParameter("@affectedRegion", SqlDbType.NVarChar, 50) { Value = (object)signature.Data.AffectedRegion ?? DBNull.Value },
				new SqlParameter("@description", SqlDbType.NVarChar, -1) { Value = (object)description ?? DBNull.Value },
				new SqlParameter("@userGUID", SqlDbType.NVarChar, 50) { Value = (object)signature.Data.UserGUID ?? DBNull.Value },
			};
		}

		//-- Schema upgrade -------------------------------------------------------------------------------

		public static void PerformDatabaseUpgrade(SqlProcessor sp, IPdbSchema schema)
		{
			PerformDatabaseUpgrade(sp, schema, null, CancellationToken.None);
		}

		/// <summary>
		/// Brings the database to the schema. On a database without the schema (no PdbConfig_Local
		/// table, or no "Main Schema" in it) the schema script runs batch by batch, then the schema numbers are stored (local
		/// "Main Schema", "Sync Schema", "Proc Schema"). On a database at the schema nothing is done;
		/// another revision cannot be upgraded by this build. progress receives the number of
		/// statements done so far.
		/// </summary>
		public static void PerformDatabaseUpgrade(SqlProcessor sp, IPdbSchema schema, Action<long> progress, CancellationToken cancellationToken)
		{
			string mainSchema = null;
			if (sp.SqlQuery<bool>("SELECT CASE WHEN OBJECT_ID(N'dbo.PdbConfig_Local') IS NULL THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END;").Single())
				mainSchema = sp.SqlQuery<string>("SELECT Value FROM PdbConfig_Local WHERE Name = N'Main Schema';").SingleOrDefault();

			if (mainSchema != null)
			{
				if (int.Parse(mainSchema) != schema.MainSchema)
					throw new NotSupportedException(string.Format("Upgrading schema {0} to {1} is not supported by this build!", mainSchema, schema.MainSchema));
				return;
			}

			long done = 0;
			foreach (string batch in schema.GetCreateScript())
			{
				cancellationToken.ThrowIfCancellationRequested();
				sp.ExecuteSqlCommand(batch);
				done++;
				progress?.Invoke(done);
			}
			PdbSettings.SetSchema(sp, schema.MainSchema, schema.SyncSchema, schema.ProcSchema);
			progress?.Invoke(done + 3);
		}
	}
}
