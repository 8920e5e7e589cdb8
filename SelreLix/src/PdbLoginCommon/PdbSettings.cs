using System;
using System.Collections.Generic;
using System.Linq;
using CmnDatabaseExt;
using Newtonsoft.Json;

namespace PdbLoginCommon
{
	//=================================================================================================
	/// <summary>
	/// Settings rows of a sync database, read and written through a SqlProcessor (inside its
	/// transaction). Local settings (PdbConfig_Local) belong to this database only; global settings
	/// (PdbConfig_Global) are synchronised. Both tables are (Name nvarchar(100) PK, Value
	/// nvarchar(max)); see the top of PdbDataModel/Schema.sql. A missing row reads as null.
	/// </summary>
	//=================================================================================================
	public class PdbSettings
	{
		/// <summary>Stored as its integer value in the local setting "This DB Is Type".</summary>
		public enum PDB_DB_TYPE
		{
			UNCONFIGURED = 0,
			MASTER = 1,
			COPY = 2,
		}

		public const string LocalSettingsTable = "PdbConfig_Local";
		public const string GlobalSettingsTable = "PdbConfig_Global";

		// Schema numbers are local settings (Schema.sql); a database without them reads as 0.
		public const string MainSchemaSetting = "Main Schema";
		public const string SyncSchemaSetting = "Sync Schema";
		public const string ProcSchemaSetting = "Proc Schema";
		public const string SchemaInProgressSetting = "Schema In Progress";

		// Global settings that make up PdbAdminOptions.
		public const string UseStrongPasswordsSetting = "Use Strong Passwords";
		public const string WeakSecurityCompatSetting = "Weak Security Compat";
		public const string PasswordRequirementSetting = "Password Requirement";
		public const string ManagerAdministersUsersSetting = "Manager Administers Users";
		public const string DefaultPrivilegeSetting = "Default Privilege Level";

		public static string GetLocalSetting(SqlProcessor sp, string name)
		{
			return ReadSetting(sp, LocalSettingsTable, name);
		}

		public static void SetLocalSetting(SqlProcessor sp, string name, string value)
		{
			WriteSetting(sp, LocalSettingsTable, name, value);
		}

		public static string GetGlobalSetting(SqlProcessor sp, string name)
		{
			return ReadSetting(sp, GlobalSettingsTable, name);
		}

		public static void SetGlobalSetting(SqlProcessor sp, string name, string value)
		{
			WriteSetting(sp, GlobalSettingsTable, name, value);
		}

		public static void GetSchema(SqlProcessor sp, out int mainSchema, out int syncSchema, out int procSchema)
		{
			mainSchema = ReadInt(sp, MainSchemaSetting);
			syncSchema = ReadInt(sp, SyncSchemaSetting);
			procSchema = ReadInt(sp, ProcSchemaSetting);
		}

		public static void SetSchema(SqlProcessor sp, int mainSchema, int syncSchema, int procSchema)
		{
			SetLocalSetting(sp, MainSchemaSetting, mainSchema.ToString());
			SetLocalSetting(sp, SyncSchemaSetting, syncSchema.ToString());
			SetLocalSetting(sp, ProcSchemaSetting, procSchema.ToString());
		}

		/// <summary>
		/// While set, "Schema In Progress" holds the main schema being activated; clearing the flag
		/// removes the value.
		/// </summary>
		public static void SetSchemaInProgressFlag(SqlProcessor sp, int mainSchema, bool bInProgress)
		{
			SetLocalSetting(sp, SchemaInProgressSetting, bInProgress ? mainSchema.ToString() : null);
		}

		/// <summary>
		/// The administration options are kept as separate global settings; the password
		/// requirements are JSON. Missing settings give the defaults (managers may not administer
		/// accounts, new accounts get User).
		/// </summary>
		public static PdbAdminOptions ReadAdminOptions(SqlProcessor sp)
		{
			PdbAdminOptions options = new PdbAdminOptions();
			options.UseStrongPasswords = GetGlobalSetting(sp, UseStrongPasswordsSetting) == "1";
			options.WeakSecurityCompatible = GetGlobalSetting(sp, WeakSecurityCompatSetting) == "1";
			options.ManagerCanAdministerUserAccounts = GetGlobalSetting(sp, ManagerAdministersUsersSetting) == "1";
			string level = GetGlobalSetting(sp, DefaultPrivilegeSetting);
			if (!String.IsNullOrEmpty(level))
				options.DefaultPrivilegeLevel = (PdbUserManagement.PDB_PRIVILEGE_LEVEL)int.Parse(level);
			string req = GetGlobalSetting(sp, PasswordRequirementSetting);
			options.PasswordReq = String.IsNullOrEmpty(req)
				? new PdbAdminOptions.PasswordRequirements(options.UseStrongPasswords)
				: JsonConvert.DeserializeObject<PdbAdminOptions.PasswordRequirements>(req);
			return options;
		}

		public static void WriteAdminOptions(SqlProcessor sp, PdbAdminOptions options)
		{
			SetGlobalSetting(sp, UseStrongPasswordsSetting, options.UseStrongPasswords ? "1" : "0");
			SetGlobalSetting(sp, WeakSecurityCompatSetting, options.WeakSecurityCompatible ? "1" : "0");
			SetGlobalSetting(sp, ManagerAdministersUsersSetting, options.ManagerCanAdministerUserAccounts ? "1" : "0");
			SetGlobalSetting(sp, DefaultPrivilegeSetting, ((int)options.DefaultPrivilegeLevel).ToString());
			SetGlobalSetting(sp, PasswordRequirementSetting, options.PasswordReq == null ? null : JsonConvert.SerializeObject(options.PasswordReq));
		}

		/// <summary>
		/// GUIDs are kept as text in more than one case (and region GUIDs are not GUIDs at all), so
		/// they compare ordinally, ignoring case. Null equals only null.
		/// </summary>
		public static bool GuidsAreEqual(string guid1, string guid2)
		{
			return String.Equals(guid1, guid2, StringComparison.OrdinalIgnoreCase);
		}

		public static IEqualityComparer<string> GuidComparer
		{
			get { return StringComparer.OrdinalIgnoreCase; }
		}

		/// <summary>A new GUID in the upper-case form SQL Server's NEWID() prints.</summary>
		public static string MakeGuid()
		{
			return Guid.NewGuid().ToString("D").ToUpperInvariant();
		}

		private static int ReadInt(SqlProcessor sp, string name)
		{
			string value = GetLocalSetting(sp, name);
			return String.IsNullOrEmpty(value) ? 0 : int.Parse(value);
		}

		private static string ReadSetting(SqlProcessor sp, string table, string name)
		{
			return sp.SqlQuery<string>(
				"SELECT [Value] FROM [dbo].[" + table + "] WHERE [Name] = @name;",
				DbExtensions.MakeSqlParameter("@name", name)
				).SingleOrDefault();
		}

		private static void WriteSetting(SqlProcessor sp, string table, string name, string value)
		{
			sp.ExecuteSqlWithAbort(
				"IF EXISTS (SELECT * FROM [dbo].[" + table + "] WHERE [Name] = @name)\n" +
				"  UPDATE [dbo].[" + table + "] SET [Value] = @value WHERE [Name] = @name;\n" +
				"ELSE\n" +
				"  INSERT INTO [dbo].[" + table + "] ([Name], [Value]) VALUES (@name, @value);",
				DbExtensions.MakeSqlParameter("@name", name),
				DbExtensions.MakeSqlParameter("@value", value)
				);
		}
	}
}
