/*
 * Tests the package workflow against the shared ServiceFixture database. Job-insert packages are
 * signed with the database's private key and uploaded in sessions through PdbSyncRemotableClient
 * or PdbSyncRemote. A background task applies them, and the test either polls it or drives it to
 * completion with PdbSyncDirect.CompleteAsyncTask. Results are checked by counting PdbJob rows
 * with plain SQL and through the listing, download and signature calls. Open activates claims on
 * the calling thread and MakeJobPackage reads the active user from them, so a login must come
 * before any package is built. The last test checks maintenance on a copy database served by its
 * own TdsServer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

using CmnDatabaseExt;
using PdbDataModel;
using PdbDataModel.ChangePackager;
using PdbLoginCommon;
using PdbSyncInterface;
using SelreLix.WebApp;
using SelreLix.WebApp.API;
using SqlServerStandIn;

namespace SelreLix.Tests
{
	/// <summary>
	/// Change packages uploaded in sessions and applied by the background
	/// task, local changes packaged, master and active packages listed and downloaded, tasks followed
	/// and cancelled.
	/// </summary>
	[Collection("Service")]
	public class PackageTests
	{
		/// <summary>
		/// Every package built by MakeJobPackage names this region as its affected region, and the
		/// master-package queries below are all filtered to it.
		/// </summary>
		private const string Region = "REGION_PKJ_A";

		private readonly ServiceFixture m_Service;

		public PackageTests(ServiceFixture service)
		{
			m_Service = service;
		}

		/// <summary>
		/// A progress sink for PdbSyncDirect.CompleteAsyncTask that drops every report; its token
		/// source is never cancelled here, so a task driven through it runs until it finishes or
		/// fails.
		/// </summary>
		private sealed class Progress : IProgressManager, IProgress<TaskProgress>
		{
			public CancellationTokenSource Cancel = new CancellationTokenSource();
			public CancellationToken CancelToken { get { return Cancel.Token; } }
			public IProgress<TaskProgress> Marshaller { get { return this; } }
			public void Report(TaskProgress value) { }
		}

		/// <summary>
		/// Points a PdbSyncRemote at another database by overwriting the inherited ConnectionString
		/// in the constructor; the maintenance test uses it to reach its copy database.
		/// </summary>
		private sealed class OtherDatabase : PdbSyncRemote
		{
			public OtherDatabase(string connectionString) : base(() => "127.0.0.1")
			{
				ConnectionString = connectionString;
			}
		}

		/// <summary>
		/// Creates an instance for the local caller address, logs in and activates the returned
		/// claims on the calling thread, so later calls on this thread run as that user; the caller
		/// disposes the instance.
		/// </summary>
		private static PdbSyncRemote Open(string userName = ServiceFixture.AdminName, string password = ServiceFixture.AdminPassword)
		{
			PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1");
			string master;
			sync.GetLoginClaims(userName, password, out master).ActivateClaims();
			return sync;
		}

		/// <summary>
		/// Opens its own context on the service's database for each read and disposes it before
		/// returning the setting.
		/// </summary>
		private static string LocalSetting(string name)
		{
			using (PdbDataContext db = PdbSyncRemote.CreateContext())
				return db.GetLocalSetting(name);
		}

		/// <summary>A package inserting one job of the test region, and its signature made with the key.</summary>
		private static Package MakeJobPackage(Guid jobGUID, long applyOrder, string privateKey, out byte[] data, out string signature)
		{
			// The single change inserts one PdbJob row keyed by JobGUID, with a null old row and
			// the new row built above.
			Package package = new Package() { Description = "Job " + jobGUID };
			JObject row = new JObject(new JProperty("JobGUID", jobGUID), new JProperty("RegionGUID", Region),
				new JProperty("JobName", "Job " + applyOrder), new JProperty("DateModified", DateTime.UtcNow));
			package.AddChange(PdbDataContext.TABLE_ID.PdbJob, new JObject(new JProperty("JobGUID", jobGUID)), null, row);
			// The hash below is computed over these exact bytes, and CheckHash later compares a
			// signature against the bytes read back, so the data must not change after this line.
			data = package.ToPackageData();
			PackageSignature sig = new PackageSignature();
			sig.Data.ApplyOrder = applyOrder;
			// Taken from the claims active on the thread, so Open must have run on this thread
			// before the package is built.
			sig.Data.UserGUID = PdbUserManagement.PdbClaims.ActiveUserGUID;
			sig.Data.SignatureTime = DateTime.UtcNow;
			sig.Data.AffectedRegion = Region;
			sig.Data.HashValue = PackageSignature.ComputeHash(data);
			// The signature is made with whatever key the caller passes; UploadErrors passes a
			// freshly generated key to get a package whose signature fails on apply.
			sig.Sign(privateKey);
			signature = sig.ToString();
			return package;
		}

		/// <summary>
		/// Counts the rows directly with SQL, bypassing the service, so the count shows whether the
		/// background task really wrote the job: 1 after a good apply, 0 after a failed or
		/// rolled-back one.
		/// </summary>
		private int CountJobs(Guid jobGUID)
		{
			using (SqlConnection conn = new SqlConnection(m_Service.ConnectionString))
			{
				conn.Open();
				SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM PdbJob WHERE JobGUID = @id;", conn);
				cmd.Parameters.AddWithValue("@id", jobGUID);
				return (int)cmd.ExecuteScalar();
			}
		}

		[Fact]
		public void UploadedPackagesAreAppliedAndServedAsMasterPackages()
		{
			// Both keys come from the database's local settings, so packages signed here carry the
			// signature the server expects and can be verified afterwards with the public key.
			string privateKey = LocalSetting("Private key"), publicKey = LocalSetting("Public key");
			Guid job1 = Guid.NewGuid(), job2 = Guid.NewGuid();
			byte[] data1, data2;
			string sig1, sig2;
			Package package1, package2;
			// The instance is opened only to activate claims for MakeJobPackage; it is disposed
			// without further calls.
			using (PdbSyncRemote sync = Open())
			{
				package1 = MakeJobPackage(job1, 1, privateKey, out data1, out sig1);
				package2 = MakeJobPackage(job2, 2, privateKey, out data2, out sig2);
			}

			// Through the service: the signature first without data, then the chunks out of order.
			PdbSyncRemotableClient client = m_Service.Login();
			long sessionID = client.StartSession();
			// With data of, say, 301 bytes, half is 150, so the second chunk is 151 bytes sent at
			// offset 150 and the first is 150 bytes at offset 0.
			int half = data1.Length / 2;
			// The signature for apply order 1 goes first with no data; the two chunks follow in
			// reverse order, each with its offset, and the applied result shows the pieces are
			// placed by offset and not by arrival.
			client.AddSessionData(sessionID, 1, null, 0, sig1);
			client.AddSessionData(sessionID, 1, data1.Skip(half).ToArray(), half, null);
			client.AddSessionData(sessionID, 1, data1.Take(half).ToArray(), 0, null);
			client.AddSessionData(sessionID, 2, data2, 0, sig2);
			// The open session is listed before finalizing; after the task has run it no longer
			// is.
			Assert.Contains(sessionID, client.GetSessions(null));
			// Finalizing returns the ID of the background task that applies the session's
			// packages.
			long taskID = client.FinalizeSession(sessionID);
			OperationProgress progress = new OperationProgress();
			// Polls up to 60 times, 250 ms apart (about 15 seconds), passing the last progress
			// back each time and stopping once TotalOperations is -1, the value that marks a
			// finished task; the next assertion fails if the loop ran out first.
			for (int i = 0; i < 60 && progress.TotalOperations != -1; i++, Thread.Sleep(250))
				progress = client.MonitorAsyncTask(taskID, progress);
			Assert.Equal(-1, progress.TotalOperations);
			// A null error message after completion means the apply succeeded, which the two job
			// counts then confirm.
			Assert.Null(progress.ErrorMsg);
			Assert.Equal(1, CountJobs(job1));
			Assert.Equal(1, CountJobs(job2));

			using (PdbSyncRemote sync = Open())
			{
				Assert.DoesNotContain(sessionID, sync.GetSessions(null));
				// Package2 carries the higher apply order, so it is the latest master package of
				// the region.
				Assert.Equal(package2.PackageID, sync.GetLatestMasterPackage(new[] { Region }));
				// A known package ID is returned as its own starting point, while an unknown ID
				// falls back to the latest package.
				Assert.Equal(package1.PackageID, sync.DetermineStartingPoint(package1.PackageID, new[] { Region }));
				Assert.Equal(package2.PackageID, sync.DetermineStartingPoint(Guid.NewGuid(), new[] { Region }));

				// Asking from package1 lists only the packages after it, here just package2, with
				// its data length.
				PackageInfo[] after1 = sync.GetMasterPackageInfo(package1.PackageID, new[] { Region });
				Assert.Equal(new[] { package2.PackageID }, after1.Select(p => p.ID));
				Assert.Equal(data2.Length, after1[0].Length);
				Assert.Null(sync.GetMasterPackageInfo3Async(package1.PackageID, new[] { "REGION_PKJ_OTHER" }, 0).Result);
				// The stored apply order is read back, not assumed to be 1, because the served
				// signatures are re-signed by the server, as the last assertion of this block
				// shows.
				long order1 = new PackageSignature(sync.ReadPackageSignature(package1.PackageID)).Data.ApplyOrder;
				Assert.Null(sync.GetMasterPackageInfo3Async(package1.PackageID, new[] { Region }, order1).Result);
				PackageListInfo list = sync.GetMasterPackageListInfoAsync(package1.PackageID, new[] { Region }).Result;
				Assert.Equal(package2.PackageID, list.LastID);
				Assert.Equal(data2.Length, list.TotalSize);

				// Of one known ID and one random ID, only the known one is found, and only among
				// master packages.
				PackageInfoSet existing = sync.FindExistingPackagesAsync(new[] { package1.PackageID, Guid.NewGuid() }, true).Result;
				Assert.Equal(new[] { package1.PackageID }, existing.MasterPackages.Select(p => p.ID));
				Assert.Empty(existing.ActivePackages);
				Assert.Null(sync.FilterActivePackages(new[] { new PackageInfo() { ID = package2.PackageID } }, package1.PackageID));

				// Downloaded in two reads, with its signature, re-signed with the next apply order.
				byte[] read = sync.ReadPackageData(package1.PackageID, 0, half).Concat(sync.ReadPackageData2Async(package1.PackageID, half, data1.Length).Result).ToArray();
				Assert.Equal(data1, read);
				Assert.Null(sync.ReadPackageData(package1.PackageID, data1.Length, 10));
				// The downloaded signature must verify with the database's public key and its hash
				// must match the downloaded bytes.
				PackageSignature signature = new PackageSignature(sync.ReadPackageSignature2Async(package1.PackageID).Result);
				Assert.True(signature.Verify(publicKey) && signature.CheckHash(read));
				// Package2's stored apply order is exactly one past package1's, whatever order1
				// turned out to be.
				Assert.Equal(order1 + 1, new PackageSignature(sync.ReadPackageSignature(package2.PackageID)).Data.ApplyOrder);
			}
		}

		[Fact]
		public void LocalChangesArePackagedAsActivePackage()
		{
			using (PdbSyncRemote sync = Open())
			{
				// Creating an account is a local change that is not yet packaged, so
				// AnyUnpackagedChanges turns true.
				sync.CreateUserAccount(new PdbUserConfig2() { UserName = "pkjlocal", FullName = "Local Change", Privilege = (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.User }, "Tst#Pass9word");
				Assert.True(sync.AnyUnpackagedChanges());
				TaskProgress progress = new TaskProgress("Packaging", 0);
				// PackageLocalChanges returns a task ID, and CompleteAsyncTask drives that task
				// through the background engine with the silent Progress; the assertions that
				// follow rely on packaging having finished.
				PdbSyncDirect.CompleteAsyncTask(sync.BackgroundTaskEngine, sync.PackageLocalChanges("Local test changes"), new Progress(), progress);
				Assert.False(sync.AnyUnpackagedChanges());
				Assert.True(sync.AnyIdlePackages());

				// The list's LastID is taken as the package just made and is checked against the
				// last entry of the info array.
				PackageListInfo list = sync.GetActivePackageListInfoAsync(null, null).Result;
				Guid packageID = list.LastID;
				PackageInfo[] active = sync.GetActivePackageInfo2Async(null, null).Result;
				Assert.Equal(packageID, active.Last().ID);
				// The list's total size must equal the sum of the entries' lengths, summed as
				// long.
				Assert.Equal(list.TotalSize, active.Sum(p => (long)p.Length));
				// Asking for active package info from the newest package's ID yields null.
				Assert.Null(sync.GetActivePackageInfo(packageID));
				Assert.Equal(new[] { packageID }, sync.FindExistingPackagesAsync(new[] { packageID }, false).Result.ActivePackages.Select(p => p.ID));

				// Read from the active packages (the fallback of ReadPackageData/ReadPackageSignature).
				byte[] data = sync.ReadPackageData(packageID, 0, active.Last().Length);
				Package package = Package.FromPackageData(data);
				Assert.Equal("Local test changes", package.Description);
				Assert.Contains(package.Changes, c => c.TableID == PdbDataContext.TABLE_ID.PdbUserAccount);
				PackageSignature signature = new PackageSignature(sync.ReadPackageSignature(packageID));
				Assert.True(signature.Verify(LocalSetting("Public key")) && signature.CheckHash(data));

				// The SynchGuid setting is compared as an empty string when it is unset, and the
				// track row must carry the cross-region GUID.
				sync.AddSyncTrack(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
				string synchGuid = LocalSetting("SynchGuid") ?? "";
				using (PdbDataContext db = PdbSyncRemote.CreateContext())
					Assert.Contains(db.PdbSynchTracks.AsNoTracking().ToArray(), t => t.RegionGUID == PdbDataContext.CrossRegionGUID && t.SynchGUID == synchGuid);
			}
		}

		[Fact]
		public void UploadErrors()
		{
			// The database's private key is needed for the rollback and cancellation cases, which
			// must apply a validly signed package.
			string privateKey = LocalSetting("Private key");
			long otherSession;
			string otherGUID;
			using (PdbSyncRemote sync = Open())
				otherGUID = sync.CreateUserAccount(new PdbUserConfig2() { UserName = "pkjother", FullName = "Other Uploader", Privilege = (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.User }, "Tst#Pass9word").UserGUID;
			// The session is opened under the new account's login, so it belongs to that user and
			// not to the administrator.
			using (PdbSyncRemote sync = Open("pkjother", "Tst#Pass9word"))
				otherSession = sync.StartSession();

			using (PdbSyncRemote sync = Open())
			{
				// A session of another user.
				Assert.Contains("another user", Assert.ThrowsAny<Exception>(() => sync.AddSessionData(otherSession, 1, new byte[] { 1 }, 0, "x")).Message);
				Assert.Contains("another user", Assert.ThrowsAny<Exception>(() => sync.FinalizeSession(otherSession)).Message);
				// Filtering by user GUID lists the other user's session for that user and not for
				// the administrator.
				Assert.Equal(new[] { otherSession }, sync.GetSessions(otherGUID));
				Assert.DoesNotContain(otherSession, sync.GetSessions(PdbUserManagement.PdbClaims.ActiveUserGUID));
				string userGUID, comments;
				DateTime lastActive;
				DateTime? completed;
				// The session info reports its owner, and completed stays null because the session
				// was never finalized.
				sync.GetSessionInfo(otherSession, out userGUID, out comments, out lastActive, out completed);
				Assert.Equal(otherGUID, userGUID);
				Assert.Null(completed);

				// A bad signature (made with another key): the task fails and nothing is applied.
				string otherKey;
				// A fresh 2048-bit key pair, exported with its private parameters in the XML form
				// that Sign takes, gives a signature that does not match the database's key.
				using (var rsa = System.Security.Cryptography.RSA.Create(2048))
					otherKey = rsa.ToXmlString(true);
				Guid job = Guid.NewGuid();
				byte[] data;
				string signature;
				MakeJobPackage(job, 1, otherKey, out data, out signature);
				long sessionID = sync.StartSession2Async().Result;
				sync.AddSessionData2Async(sessionID, 1, data, 0, signature).Wait();
				long taskID = sync.FinalizeSession2Async(sessionID).Result;
				// The upload itself succeeds; only the apply task fails, and CompleteAsyncTask
				// raises the failure as an exception naming the invalid signature.
				Assert.Contains("invalid signature", Assert.ThrowsAny<Exception>(() => PdbSyncDirect.CompleteAsyncTask(sync.BackgroundTaskEngine, taskID, new Progress(), new TaskProgress("Applying", 0))).Message);
				// The failed task must leave no job row behind.
				Assert.Equal(0, CountJobs(job));

				// Finalized with rollback: the work is done and rolled back.
				MakeJobPackage(job, 1, privateKey, out data, out signature);
				sessionID = sync.StartSession();
				sync.AddSessionData(sessionID, 1, data, 0, signature);
				PdbSyncDirect.CompleteAsyncTask(sync.BackgroundTaskEngine, sync.FinalizeSessionWithRollbackAsync(sessionID).Result, new Progress(), new TaskProgress("Applying", 0));
				// Even though the task completes without error, the rollback leaves no job row.
				Assert.Equal(0, CountJobs(job));

				// A cancelled task: a session of many packages, cancelled as soon as it is queued.
				sessionID = sync.StartSession();
				// Twenty packages with apply orders 1 to 20 in one session; cancellation is
				// requested right after the session is queued.
				for (int i = 1; i <= 20; i++)
				{
					MakeJobPackage(Guid.NewGuid(), i, privateKey, out data, out signature);
					sync.AddSessionData(sessionID, i, data, 0, signature);
				}
				taskID = sync.FinalizeSession(sessionID);
				sync.CancelAsyncTask(taskID);

				OperationProgress progress = new OperationProgress();
				// Same polling as above, up to about 15 seconds, until the task reports
				// TotalOperations -1.
				for (int i = 0; i < 60 && progress.TotalOperations != -1; i++, Thread.Sleep(250))
					progress = sync.MonitorAsyncTask(taskID, progress);
				// A cancelled task finishes with the engine's cancelled message as its error.
				Assert.Equal(CmnWebAppExt._WebApp_BackgroundTask.CancelledMessage, progress.ErrorMsg);
			}
		}

		[Fact]
		public void MaintenanceOfACopyKeepsTheNewestHistoryEntryAndDropsInactiveSessions()
		{
			// A unique temporary file holds the separate database, so runs never share it; the
			// file is deleted once the server is disposed.
			string file = Path.Combine(Path.GetTempPath(), "pkj-" + Guid.NewGuid().ToString("N") + ".db");
			// Port 0 lets the server take a free port, which is read back from server.Port after
			// Start.
			using (TdsServer server = new TdsServer(new SqlEngine(file), 0))
			{
				server.Start();
				string cs = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=PdbSync;User ID=sa;Password=standin;Encrypt=False", server.Port);
				using (SqlProcessor sp = new SqlProcessor(cs, true, 120, IsolationLevel.Serializable))
				{
					// The schema is built up to the highest synch schema before any rows are
					// written.
					PdbDataContext.PerformDatabaseUpgrade(sp, PdbSchema.GetSchemaObject(ConstDef.Num.PDB_MAX_SYNCH_SCHEMA));
					// Marks the database as a copy; the assertions below check the maintenance
					// done on such a database.
					PdbSettings.SetLocalSetting(sp, "This DB Is Type", ((int)PdbSettings.PDB_DB_TYPE.COPY).ToString());
					// Three history entries with apply orders 1, 2 and 3; afterwards only the
					// newest, 3, must remain.
					for (int i = 1; i <= 3; i++)
						sp.ExecuteSqlWithAbort("INSERT INTO _PackageHistory(PackageID, ApplyOrder, SignatureTime) VALUES (NEWID(), @order, GETUTCDATE());", DbExtensions.MakeSqlParameter("@order", (long)i));
					// An open session inactive for two days, one active now, and data of no session.
					sp.ExecuteSqlWithAbort(
@"INSERT INTO _ActiveSessions(UserGUID, LastActiveTime) VALUES (N'old', @old), (N'new', GETUTCDATE());
INSERT INTO _ActiveSessionData(SessionID, ApplyOrder, PackageData) VALUES (1, 1, 0x01), (99, 1, 0x01);", DbExtensions.MakeSqlParameter("@old", DateTime.UtcNow.AddDays(-2)));
					sp.Commit();
				}

				// Logs in on the service's own database only to leave administrator claims active
				// on this thread; the copy is then used under those claims.
				Open().Dispose();
				using (OtherDatabase copy = new OtherDatabase(cs))
					copy.AddSyncTrack(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
				using (SqlProcessor sp = new SqlProcessor(cs, false, 120, IsolationLevel.ReadCommitted))
				{
					// Only apply order 3 is kept, only the recently active session "new" survives,
					// and no session data remains, neither for session 1 nor for session 99, which
					// matches no session row.
					Assert.Equal(new[] { 3L }, sp.SqlQuery<long>("SELECT ApplyOrder FROM _PackageHistory;").ToArray());
					Assert.Equal(new[] { "new" }, sp.SqlQuery<string>("SELECT UserGUID FROM _ActiveSessions;").ToArray());
					Assert.Equal(0, sp.SqlQuery<int>("SELECT COUNT(*) FROM _ActiveSessionData;").Single());
				}
			}
			// Runs after the using block, once the server has been disposed.
			File.Delete(file);
		}
	}
}
