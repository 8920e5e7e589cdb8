/*
 * Exercises PdbSyncRemotableClient over HTTP against the running service from ServiceFixture. Most
 * tests start from m_Service.Login() and compare the synchronous and async variants of a call with
 * each other or with what the server stored. Others check the client's failure paths: a 401 routed
 * to SyncApp's re-login hook through CancellingSyncApp, and a server-side exception arriving as a
 * plain Exception wrapping a RemoteException. Tests that change shared settings put them back, so
 * later tests in the collection see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

using CmnWebAPI;
using PdbDataModel;
using PdbDataModel.ChangePackager;
using PdbLoginCommon;
using PdbSyncInterface;
using SelreLix.WebApp.API;
using static PdbLoginCommon.PdbUserManagement;

namespace SelreLix.Tests
{
	/// <summary>
	/// The service calls through PdbSyncRemotableClient against the running service, and the paths the client
	/// rests on: 401, a server-side exception in _Error, out parameters.
	/// </summary>
	[Collection("Service")]
	public class PdbSyncRemotableClientTests
	{
		/// <summary>
		/// An application that answers the client's re-login request by cancelling the call (with
		/// Cancel false, by doing nothing).
		/// </summary>
		private class CancellingSyncApp : ISyncApp
		{
			/// <summary>
			/// Each re-login request is recorded, so a test can assert how many times, and for
			/// which client, the client asked.
			/// </summary>
			public List<ClientBase> LoginRequests = new List<ClientBase>();
			/// <summary>
			/// When true, the hook throws OperationCanceledException, which ends the client call
			/// with that exception; when false it returns normally, leaving the client without a
			/// new key.
			/// </summary>
			public bool Cancel = true;

			/// <summary>
			/// Runs the action synchronously on the calling thread.
			/// </summary>
			public void Do(Action action) { action(); }

			public void SetSyncServiceRequiresLogin(ClientBase client)
			{
				LoginRequests.Add(client);
				if (Cancel)
					throw new OperationCanceledException("Login required");
			}
		}

		private readonly ServiceFixture m_Service;

		public PdbSyncRemotableClientTests(ServiceFixture service)
		{
			m_Service = service;
		}

		[Fact]
		public void ConnectionAndServerFacts()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			client.TestConnection();
			Assert.NotNull(client.GetLimits());
			Assert.NotNull(client.GetLoginInfo());
			long taskID;
			// This database reports no remote-change task, signalled by -1.
			client.CheckForRemoteChanges(out taskID);
			Assert.Equal(-1, taskID);
		}

		[Fact]
		public void LoginAndClaims()
		{
			// A fresh client with no login; a wrong password makes GetLoginClaims return null
			// rather than throw.
			PdbSyncRemotableClient client = new PdbSyncRemotableClient(m_Service.ServiceUri);
			string master;
			PdbClaims claims = client.GetLoginClaims(ServiceFixture.AdminName, ServiceFixture.AdminPassword, out master);
			Assert.Equal(PDB_PRIVILEGE_LEVEL.Administrator, claims.PrivilegeLevel);
			Assert.True(claims.HasValidSession);
			Assert.Null(client.GetLoginClaims(ServiceFixture.AdminName, "Wrong#Pass9word", out master));
		}

		[Fact]
		public void VersionRequirementsAndSyncReports()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			// The finally block clears the requirements with an empty VersionRequirements, so the
			// minimum of 2.0 cannot block other tests' sync reports.
			try
			{
				client.SetVersionRequirements(new VersionRequirements() { MinimumVersion = "2.0" });
				VersionRequirements stored = client.GetVersionRequirements();
				Assert.Equal("2.0", stored.MinimumVersion);
				// The server reports the product version of ConstDef, which SelreLix's assembly carries.
				Assert.Equal(new Version(ConstDef.Str.ASSEMBLY_VERSION_STR).ToString(), stored.ServerVersion);

				// Client version 2.1 meets the minimum of 2.0, so the sync is accepted; after it
				// ends, the usage report lists that version.
				long syncID = client.ReportSyncStarted2Async("1.0", "2.1", new[] { "REGION_CRS_____" }, "SQL", "tester").Result;
				client.ReportSyncEnded(syncID, null, 10, 20);
				Assert.Contains("Client version \"2.1\"", client.GetVersionUsageReport());
			}
			finally
			{
				client.SetVersionRequirements2Async(new VersionRequirements(), null).Wait();
			}
		}

		[Fact]
		public void DatabaseConfigurationAndIdentity()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			client.UpdateStoredProcedures();

			PdbAdminOptions options = client.GetDatabaseConfiguration();
			// The flag is flipped, read back, then flipped again and stored, leaving the
			// configuration as it was.
			options.ManagerCanAdministerUserAccounts = !options.ManagerCanAdministerUserAccounts;
			client.SetDatabaseConfiguration(options);
			Assert.Equal(options.ManagerCanAdministerUserAccounts, client.GetDatabaseConfiguration().ManagerCanAdministerUserAccounts);
			options.ManagerCanAdministerUserAccounts = !options.ManagerCanAdministerUserAccounts;
			client.SetDatabaseConfiguration(options);

			// The setting travels in the second array on both the set and the get call, and comes
			// back parsed into the integer RegionSelectionLimit.
			client.SetDatabaseConfiguration2Async(new KeyValuePair<string, string>[0], new[] { new KeyValuePair<string, string>("Region Select Limit", "7") }).Wait();
			Assert.Equal(7, client.GetDatabaseConfiguration2Async(null, new[] { "Region Select Limit" }).Result.RegionSelectionLimit);

			Assert.NotNull(client.GetGlobalSetting("Use Strong Passwords"));
		}

		[Fact]
		public void OutParametersComeBack()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			DatabaseInfo info = client.GetSyncDatabaseInfoAsync().Result;
			Guid databaseID, dataSetID;
			string publicKey, synchGuid, lookupKey, regionLookupKey, lockdownFlag, dbIdent;
			// The out parameters of GetDatabaseInfo2 must carry the same identity and public key
			// as the async DatabaseInfo.
			client.GetDatabaseInfo2(out databaseID, out dataSetID, out publicKey, out synchGuid, out lookupKey, out regionLookupKey, out lockdownFlag, out dbIdent);
			Assert.NotEqual(Guid.Empty, databaseID);
			Assert.Equal(info.DatabaseID, databaseID);
			Assert.Equal(info.DataSetID, dataSetID);
			Assert.Equal(info.PublicKey, publicKey);
			Assert.False(string.IsNullOrEmpty(publicKey));
		}

		[Fact]
		public void Regions()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			PdbDataContext.RegionInfo[] allowed;
			PdbAdminOptions options;
			string masterName;
			client.GetRegionConfiguration(out allowed, out options, out masterName);
			Assert.Equal("PdbSync", masterName);
			Assert.NotNull(options);
			// The allowed regions from the out parameter must match GetAllowedRetrievalRegions,
			// compared by GUID in order.
			Assert.Equal(allowed.Select(r => r.GUID), client.GetAllowedRetrievalRegions().Select(r => r.GUID));
			Assert.NotNull(client.GetAvailableRegions());
			Assert.NotNull(client.GetOriginalPublishedRegions());
			Assert.NotNull(client.GetActiveRegions());
		}

		[Fact]
		public void UserAccounts()
		{
			PdbSyncRemotableClient admin = m_Service.Login();
			// Eight hex digits of a new GUID give each run a fresh user name.
			string userName = "cj" + Guid.NewGuid().ToString("N").Substring(0, 8);
			PdbUserConfig2 created = admin.CreateUserAccount2Async(new PdbUserConfig2() { UserName = userName, FullName = "Client Tester", Privilege = (int)PDB_PRIVILEGE_LEVEL.User }, "Tst#Pass9word").Result;
			Assert.Equal(userName, admin.GetUserAccounts2Async(userName).Result.Single().UserName);
			Assert.Contains(admin.GetUserInfoList(null), u => u.m_UserGUID == created.UserGUID);

			created.FullName = "Client Tester Two";
			admin.UpdateUserAccount2Async(created.UserGUID, created, null).Wait();
			Assert.Equal("Client Tester Two", admin.GetUserDetail2Async(created.UserGUID).Result.FullName);
			admin.SetUserPassword(created.UserGUID, "Oth#Pass7word");

			// Deleting only marks the account: its detail is still readable with bIsDel 1, and
			// restoring sets it back to 0.
			Assert.True(admin.DeleteUserAccount(created.UserGUID));
			Assert.Equal(1, admin.GetUserDetail2Async(created.UserGUID).Result.bIsDel);
			Assert.True(admin.RestoreUserAccount(created.UserGUID));
			Assert.Equal(0, admin.GetUserDetail2Async(created.UserGUID).Result.bIsDel);
		}

		[Fact]
		public void PackageUploadedAndDownloaded()
		{
			string privateKey;
			// The key is read straight from the service's database so the package is signed with
			// the key the server verifies against.
			using (PdbDataContext db = PdbSyncRemote.CreateContext())
				privateKey = db.GetLocalSetting("Private key");
			PdbSyncRemotableClient client = m_Service.Login();
			string region = "REGION_CJT_A";
			Guid jobGUID = Guid.NewGuid();
			Package package = new Package() { Description = "Client job " + jobGUID };
			package.AddChange(PdbDataContext.TABLE_ID.PdbJob, new JObject(new JProperty("JobGUID", jobGUID)), null,
				new JObject(new JProperty("JobGUID", jobGUID), new JProperty("RegionGUID", region), new JProperty("JobName", "Client job"), new JProperty("DateModified", DateTime.UtcNow)));
			byte[] data = package.ToPackageData();
			PackageSignature signature = new PackageSignature();
			signature.Data.ApplyOrder = 1;
			// The signing user's GUID comes from a fresh GetLoginClaims on this same client; the
			// master name is discarded.
			signature.Data.UserGUID = client.GetLoginClaims(ServiceFixture.AdminName, ServiceFixture.AdminPassword, out _).UserGUID;
			signature.Data.SignatureTime = DateTime.UtcNow;
			signature.Data.AffectedRegion = region;
			signature.Data.HashValue = PackageSignature.ComputeHash(data);
			signature.Sign(privateKey);

			// Uploaded through the async routes (AddSessionData2Async answers 204), applied by the background task.
			long sessionID = client.StartSession2Async().Result;
			client.AddSessionData2Async(sessionID, 1, data, 0, signature.ToString()).Wait();
			long taskID = client.FinalizeSession2Async(sessionID).Result;
			OperationProgress progress = new OperationProgress();
			// Polls up to 60 times, 250 ms apart, until TotalOperations is -1, the finished state.
			for (int i = 0; i < 60 && progress.TotalOperations != -1; i++, Thread.Sleep(250))
				progress = client.MonitorAsyncTask(taskID, progress);
			Assert.Null(progress.ErrorMsg);

			MasterPackageInfo latest = client.GetLatestMasterPackage2Async(new[] { region }).Result;
			Assert.Equal(package.PackageID, latest.ID);
			// Five bytes are read first, then data.Length bytes from offset 5, more than remain;
			// the concatenation must still equal the uploaded data.
			Assert.Equal(data, client.ReadPackageData(package.PackageID, 0, 5).Concat(client.ReadPackageData2Async(package.PackageID, 5, data.Length).Result));
			Assert.True(new PackageSignature(client.ReadPackageSignature2Async(package.PackageID).Result).CheckHash(data));
		}

		[Fact]
		public void CallWithoutLoginIsRefusedWith401()
		{
			// With the authorization cleared, the call gets a 401 and the client calls
			// SetSyncServiceRequiresLogin once; the cancelling app throws, so the call ends with
			// OperationCanceledException.
			PdbSyncRemotableClient client = new PdbSyncRemotableClient(m_Service.ServiceUri);
			client.SetAuthorization(null);
			CancellingSyncApp app = new CancellingSyncApp();
			client.SyncApp = app;
			Assert.ThrowsAny<OperationCanceledException>(() => client.GetVersionRequirements());
			Assert.Equal(new ClientBase[] { client }, app.LoginRequests);

			// Without a SyncApp, or when the re-login brings no valid key, the 401 ends the call.
			client.SyncApp = null;
			// With no SyncApp, and with an app that returns without supplying a key, the call ends
			// with the 401 itself; the second app still records exactly one request.
			AssertEndsWith401(client);
			app = new CancellingSyncApp() { Cancel = false };
			client.SyncApp = app;
			AssertEndsWith401(client);
			Assert.Equal(new ClientBase[] { client }, app.LoginRequests);
		}

		/// <summary>
		/// Waits at most 30 seconds and asserts that the call task, not the delay, finished first,
		/// so the call did not hang retrying; its inner exception must be an HttpResponseException
		/// reporting status 401.
		/// </summary>
		private static void AssertEndsWith401(PdbSyncRemotableClient client)
		{
			Task call = client.GetVersionRequirementsAsync();
			Assert.Same(call, Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30))).Result);
			Assert.Contains("status 401", Assert.IsType<HttpResponseException>(call.Exception.InnerException).Message);
		}

		[Fact]
		public void ServerExceptionArrivesAsRemoteException()
		{
			PdbSyncRemotableClient client = m_Service.Login();
			// No sync stats exist for ID -1, so the server throws; the client raises a plain
			// Exception with the server's message and a RemoteException inner exception whose Info
			// holds the same message.
			Exception error = Assert.Throws<Exception>(() => client.ReportSyncEnded(-1, null, 0, 0));
			RemoteException remote = Assert.IsType<RemoteException>(error.InnerException);
			Assert.Equal("No sync stats exist with the given ID!", error.Message);
			Assert.Equal(error.Message, remote.Info["Message"]);

			// GetAwaiter().GetResult() rethrows the task's own Exception instead of an
			// AggregateException, so the same shape can be checked for the async variant.
			error = Assert.Throws<Exception>(() => client.ReportSyncStarted2Async("1.0", "no version", null, null, null).GetAwaiter().GetResult());
			Assert.IsType<RemoteException>(error.InnerException);
		}
	}
}
