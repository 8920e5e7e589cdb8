/*
 * Calls PdbSyncRemote in process against the ServiceFixture database, covering login and claims,
 * version requirements and sync statistics, configuration, regions, user accounts and database
 * setup. Open logs in and activates claims on the calling thread, and every call that needs rights
 * uses them, so clearing Thread.CurrentPrincipal makes such calls throw SecurityException.
 * CreateUser creates accounts with one shared password so Open can log in as them. Execute writes
 * region rows with plain SQL. Tests restore the settings and rows they change so later tests in
 * the collection start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using System.Threading;
using Xunit;

using PdbDataModel;
using PdbLoginCommon;
using PdbSyncInterface;
using SelreLix.WebApp.API;

namespace SelreLix.Tests
{
	using PDB_PRIVILEGE_LEVEL = PdbUserManagement.PDB_PRIVILEGE_LEVEL;

	/// <summary>
	/// The service calls on PdbSyncRemote, made as the controller makes them: a new
	/// instance per call sequence, with the claims of GetLoginClaims active on the calling thread.
	/// </summary>
	[Collection("Service")]
	public class PdbSyncRemoteTests
	{
		/// <summary>
		/// Every account made by CreateUser gets this password, so Open can later log in as that
		/// user.
		/// </summary>
		private const string UserPassword = "Tst#Pass9word";

		private readonly ServiceFixture m_Service;

		public PdbSyncRemoteTests(ServiceFixture service)
		{
			m_Service = service;
		}

		/// <summary>Logs in through GetLoginClaims and activates the claims.</summary>
		private static PdbSyncRemote Open(string userName = ServiceFixture.AdminName, string password = ServiceFixture.AdminPassword)
		{
			// The lambda supplies the caller's address; every instance here acts as a local
			// caller.
			PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1");
			string master;
			sync.GetLoginClaims(userName, password, out master).ActivateClaims();
			return sync;
		}

		private static string CreateUser(PdbSyncRemote sync, string userName, PDB_PRIVILEGE_LEVEL privilege, string permissions = null)
		{
			// Returns the new account's UserGUID; the permissions JSON is optional and restricts
			// the account when given.
			return sync.CreateUserAccount(new PdbUserConfig2() { UserName = userName, FullName = "Test Person " + userName, Privilege = (int)privilege, PermissionsInfoStr = permissions }, UserPassword).UserGUID;
		}

		/// <summary>Test data that no service call writes (regions come with packages).</summary>
		private void Execute(string sql)
		{
			// Runs the SQL straight against the service's database on its own connection, with no
			// claims involved.
			using (SqlConnection conn = new SqlConnection(m_Service.ConnectionString))
			{
				conn.Open();
				new SqlCommand(sql, conn).ExecuteNonQuery();
			}
		}

		[Fact]
		public void ConnectionAndServerFacts()
		{
			using (PdbSyncRemote sync = Open())
			{
				sync.TestConnection();
				Assert.NotNull(sync.GetLimits());
				// This database reports no master URL.
				Assert.Null(sync.GetLoginInfo().MasterURL);
				long taskID;
				sync.CheckForRemoteChanges(out taskID);
				Assert.Equal(-1, taskID);
				// The SQL engine version comes back as a non-empty string.
				Assert.False(string.IsNullOrEmpty(sync.GetSqlEngineVersion()));
			}
		}

		[Fact]
		public void LoginAndClaims()
		{
			string guid;
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				string master;
				// A wrong password yields null claims; with the principal cleared, a call that
				// needs rights throws SecurityException.
				Assert.Null(sync.GetLoginClaims(ServiceFixture.AdminName, "Wrong#Pass1", out master));
				Thread.CurrentPrincipal = null;
				Assert.Throws<SecurityException>(() => sync.GetVersionRequirements());

				// The upper-cased user name still logs in, and the active claims report the stored
				// spelling, so names are matched ignoring case.
				PdbUserManagement.PdbClaims claims = sync.GetLoginClaims(ServiceFixture.AdminName.ToUpperInvariant(), ServiceFixture.AdminPassword, out master);
				Assert.Null(master);
				Assert.Equal("", claims.SignatureKey);
				Assert.Equal(PDB_PRIVILEGE_LEVEL.Administrator, claims.PrivilegeLevel);
				claims.ActivateClaims();
				PdbUserManagement.PdbClaims active = sync.GetActiveClaims();
				Assert.Equal(claims.UserGUID, active.UserGUID);
				Assert.Equal(ServiceFixture.AdminName, active.UserName);

				// The built-in administrator is the account named "Administrator" (UserAccountCtrl
				// protects that name), which the fixture's setup does not create.
				guid = CreateUser(sync, "Administrator", PDB_PRIVILEGE_LEVEL.Administrator);
			}

			// With the principal cleared, AuthenticateAsAdministrator activates the claims of the
			// account named "Administrator" created above, whose GUID comes back from
			// GetActiveClaims.
			Thread.CurrentPrincipal = null;
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				sync.AuthenticateAsAdministrator();
				Assert.Equal(guid, sync.GetActiveClaims().UserGUID);
				Assert.NotEmpty(sync.GetUserAccounts());
			}
			// A separate administrator login removes the account again.
			using (PdbSyncRemote sync = Open())
				sync.DeleteUserAccount(guid);
		}

		[Fact]
		public void VersionRequirementsAndSyncStatistics()
		{
			using (PdbSyncRemote sync = Open())
			{
				// The range 5.0 to 9.0 is stored as given, and the server adds its own version.
				sync.SetVersionRequirements(new VersionRequirements() { MinimumVersion = "5.0", MaximumVersion = "9.0" });
				VersionRequirements req = sync.GetVersionRequirements();
				Assert.Equal("5.0", req.MinimumVersion);
				Assert.Equal("9.0", req.MaximumVersion);
				Assert.NotNull(req.ServerVersion);

				// Client version 4.9 is below the minimum and is refused; 5.1 is accepted.
				Assert.Contains("at least client version 5.0", Assert.ThrowsAny<Exception>(() => sync.ReportSyncStarted("1.0", "4.9", null)).Message);
				long syncID = sync.ReportSyncStarted2Async("1.0", "5.1", new[] { "R1", "R2" }, "SQL", "os\\user").Result;
				sync.ReportSyncEnded(syncID, null, 10, 20);
				// Ending the same sync a second time fails, with a message saying it is closed.
				Assert.Contains("closed", Assert.ThrowsAny<Exception>(() => sync.ReportSyncEnded(syncID, null, 10, 20)).Message);
				Assert.Contains("Client version \"5.1\": 1 synchronization", sync.GetVersionUsageReport());

				// Empty requirements clear the range, so MinimumVersion reads back null and later
				// tests are not constrained.
				sync.SetVersionRequirements2Async(new VersionRequirements(), null).Wait();
				Assert.Null(sync.GetVersionRequirements().MinimumVersion);
			}
		}

		[Fact]
		public void DatabaseConfigurationAndIdentity()
		{
			using (PdbSyncRemote sync = Open())
			{
				PdbAdminOptions options = sync.GetDatabaseConfiguration();
				// The fixture's configuration has strong passwords on.
				Assert.True(options.UseStrongPasswords);
				// The default privilege is changed, read back and then set back to User.
				options.DefaultPrivilegeLevel = PDB_PRIVILEGE_LEVEL.PowerUser;
				sync.SetDatabaseConfiguration(options);
				Assert.Equal(PDB_PRIVILEGE_LEVEL.PowerUser, sync.GetDatabaseConfiguration().DefaultPrivilegeLevel);
				options.DefaultPrivilegeLevel = PDB_PRIVILEGE_LEVEL.User;
				sync.SetDatabaseConfiguration(options);

				// The first array's setting is then readable through GetGlobalSetting, and the
				// second array's comes back as the integer RegionSelectionLimit.
				sync.SetDatabaseConfiguration2Async(
					new[] { new KeyValuePair<string, string>("Field DB Save Folder", "C:\\Field") },
					new[] { new KeyValuePair<string, string>("Region Select Limit", "3") }).Wait();
				DatabaseCfgValues values = sync.GetDatabaseConfiguration2Async(new[] { "Field DB Save Folder", "Use Strong Passwords" }, new[] { "Region Select Limit" }).Result;
				Assert.Equal("C:\\Field", values.FieldDbSavePath);
				Assert.True(values.UseStrongPasswords);
				Assert.Equal(3, values.RegionSelectionLimit);
				Assert.Equal("C:\\Field", sync.GetGlobalSetting("Field DB Save Folder"));
				long taskID;
				// After the global setting written above, CheckForRemoteChanges returns true.
				Assert.True(sync.CheckForRemoteChanges(out taskID));

				Guid databaseID, dataSetID;
				string publicKey;
				sync.GetDatabaseInfo(out databaseID, out dataSetID, out publicKey);
				// On this database the data set ID equals the database ID, and the public key is
				// in XML RSA form.
				Assert.Equal(databaseID, dataSetID);
				Assert.StartsWith("<RSAKeyValue>", publicKey);

				sync.UpdateStoredProcedures();
				DatabaseInfo info = sync.GetSyncDatabaseInfoAsync().Result;
				Assert.Equal(databaseID, info.DatabaseID);
				// After UpdateStoredProcedures the reported main and procedure schemas equal
				// ConstDef.Num.PDB_MAX_SYNCH_SCHEMA and PdbSchema.CurrentProcSchema.
				Assert.Equal(ConstDef.Num.PDB_MAX_SYNCH_SCHEMA, info.Schema.MainSchema);
				Assert.Equal(PdbSchema.CurrentProcSchema, info.Schema.ProcSchema);
			}
		}

		[Fact]
		public void Regions()
		{
			// The two regions are removed again at the end with a LIKE match on their GUID prefix.
			Execute("INSERT INTO PdbRegion (RegionGUID, Name) VALUES ('REGION_RJT_A', 'Alpha'), ('REGION_RJT_B', 'Beta');");

			string restricted;
			using (PdbSyncRemote sync = Open())
			{
				// Only the two names inserted here are compared, in order, since other regions may
				// exist in the shared database.
				Assert.Equal(new[] { "Alpha", "Beta" }, sync.GetAvailableRegions().Select(r => r.Name).Where(n => n == "Alpha" || n == "Beta"));
				Assert.Contains("REGION_RJT_B", sync.GetAllowedRetrievalRegions().Select(r => r.GUID));
				PdbDataContext.RegionInfo[] allowed;
				PdbAdminOptions options;
				string masterName;
				sync.GetRegionConfiguration(out allowed, out options, out masterName);
				Assert.Contains("REGION_RJT_A", allowed.Select(r => r.GUID));
				Assert.Empty(sync.GetOriginalPublishedRegions());

				// REGION_RJT_C is added while REGION_RJT_A stays active; setting "Active regions"
				// to null afterwards clears the stored list for later tests.
				Assert.Contains("REGION_RJT_A", sync.GetActiveRegions());
				sync.AddActiveRegions(new[] { "REGION_RJT_C" });
				Assert.Contains("REGION_RJT_A", sync.GetActiveRegions());
				Assert.Contains("REGION_RJT_C", sync.GetActiveRegions());
				sync.SetDatabaseConfiguration2Async(null, new[] { new KeyValuePair<string, string>("Active regions", null) }).Wait();

				restricted = "rjregion";
				// The permissions JSON restricts the account to REGION_RJT_B; logged in as that
				// user, GetAllowedRetrievalRegions returns only that region.
				CreateUser(sync, restricted, PDB_PRIVILEGE_LEVEL.User, "{\"RestrictDatabaseRetrieval\":true,\"AllowedRetrievalRegions\":[\"REGION_RJT_B\"]}");
			}
			using (PdbSyncRemote sync = Open(restricted, UserPassword))
			{
				Assert.Equal(new[] { "REGION_RJT_B" }, sync.GetAllowedRetrievalRegions().Select(r => r.GUID));
			}
			Execute("DELETE FROM PdbRegion WHERE RegionGUID LIKE 'REGION_RJT_%';");
		}

		[Fact]
		public void UserAccounts()
		{
			string guid;
			using (PdbSyncRemote sync = Open())
			{
				guid = CreateUser(sync, "rjuser", PDB_PRIVILEGE_LEVEL.User);
				// A second account whose name differs only in case is refused.
				Assert.ThrowsAny<Exception>(() => CreateUser(sync, "RJUSER", PDB_PRIVILEGE_LEVEL.User));
				Assert.True(sync.DoesUserExistAsync(guid).Result);
				Assert.Equal(guid, Assert.Single(sync.GetUserAccounts("rjuser")).UserGUID);

				PdbUserConfig2 cfg = sync.GetUserDetail2Async(guid).Result;
				Assert.Equal("Test Person rjuser", cfg.FullName);
				cfg.Email = "rj@example.com";
				cfg.FullName = "Remote Job";
				// UpdateUserAccount returns the stored record, which already holds the new e-mail
				// address.
				PdbUserConfig updated = sync.UpdateUserAccount(guid, cfg);
				Assert.Equal("rj@example.com", updated.Email);
				Assert.Equal("Remote Job", sync.GetUserDetail(guid).FullName);
				// After SetUserPassword, an update that also renames the account fails, with an
				// inner exception mentioning the new password.
				sync.SetUserPassword(guid, "New#Pass8word");
				cfg.UserName = "rjuser2";
				Assert.Contains("new password", Assert.ThrowsAny<Exception>(() => sync.UpdateUserAccount(guid, cfg)).InnerException.Message);
			}

			using (PdbSyncRemote sync = Open("rjuser", "New#Pass8word"))
			{
				// Logged in as a User-level account, GetUserInfoList returns exactly one entry,
				// the account itself, and deleting an account throws SecurityException.
				Assert.Equal(guid, Assert.Single(sync.GetUserInfoList()).m_UserGUID);
				Assert.Equal("rj@example.com", sync.GetUserDetail(guid).Email);
				Assert.Throws<SecurityException>(() => sync.DeleteUserAccount(Guid.NewGuid().ToString()));
			}

			using (PdbSyncRemote sync = Open())
			{
				// After deletion the account no longer exists and is not found by name, yet the
				// info list keeps it with a delete note of the form "<deleting user>-><deleted
				// user>".
				Assert.True(sync.DeleteUserAccount(guid));
				Assert.False(sync.DoesUserExistAsync(guid).Result);
				Assert.Empty(sync.GetUserAccounts2Async("rjuser").Result);
				Assert.Equal(ServiceFixture.AdminName + "->rjuser", sync.GetUserInfoList().Single(u => u.m_UserGUID == guid).m_DeleteInfo);

				// Restoring brings the account back under its old name.
				Assert.True(sync.RestoreUserAccount(guid));
				Assert.Equal("rjuser", sync.GetUserDetail(guid).UserName);
				// On the master the pushed record is not written.
				PdbUserConfig2 pushed = sync.GetUserDetail2Async(guid).Result;
				pushed.FullName = "Pushed";
				// The pushed FullName "Pushed" is not written, so the stored name stays "Remote
				// Job".
				sync.UpdateLocalUserRecordAsync(pushed).Wait();
				Assert.Equal("Remote Job", sync.GetUserDetail(guid).FullName);
			}
		}

		[Fact]
		public void DatabaseSetup()
		{
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				// The database is already configured, so ConfigureAsMaster fails; the defaults are
				// then written and the database activated again.
				Exception ex = Assert.ThrowsAny<Exception>(() => sync.ConfigureAsMaster("other", "Oth3r#Password"));
				Assert.Contains("already configured", ex.Message);
				sync.SetDefaultSettings();
				sync.ActivateNewDatabase();
			}
			using (PdbSyncRemote sync = Open())
			{
				long taskID;
				// After the reset, CheckForRemoteChanges returns false.
				Assert.False(sync.CheckForRemoteChanges(out taskID));
				DatabaseCfgValues values = sync.GetDatabaseConfiguration2Async(new[] { "Use Passwords" }, new[] { "Schema In Progress" }).Result;
				// Get(true, …) reads the first array's setting "Use Passwords", which comes back
				// "1"; Get(false, …) reads "Schema In Progress", which holds the highest synch
				// schema number.
				Assert.Equal("1", values.Get(true, "Use Passwords"));
				Assert.Equal(ConstDef.Num.PDB_MAX_SYNCH_SCHEMA.ToString(), values.Get(false, "Schema In Progress"));
			}
		}
	}
}
