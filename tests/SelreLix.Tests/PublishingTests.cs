using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

using CmnDatabaseExt;
using PdbDataModel;
using PdbDataModel.ChangePackager;
using PdbLoginCommon;
using PdbSyncClientLib;
using PdbSyncInterface;
using SelreLix.WebApp.API;
using S3StandIn;
using SqlServerStandIn;

namespace SelreLix.Tests
{
	/// <summary>
	/// Publishing regions and reading the publication back, and a second database set up from a
	/// publication, through the client and PdbSyncRemote.
	/// </summary>
	[Collection("Service")]
	public class PublishingTests : IDisposable
	{
		private const string RegionA = "REGION_PJT_A";
		private const string RegionB = "REGION_PJT_B";
		private const string RobotPassword = "Rob#Publish42";
		private static readonly Guid JobA = new Guid("7a1b0000-0000-0000-0000-00000000000a");
		private static readonly Guid JobB = new Guid("7a1b0000-0000-0000-0000-00000000000b");
		private static bool s_DataAdded;

		private readonly ServiceFixture m_Service;
		// Relative to the working directory, as a destination setting may give a folder.
		private readonly string m_Folder = "selrelix-pub-" + Guid.NewGuid().ToString("N");
		private readonly IPdbSchema m_Schema = PdbSchema.GetSchemaObject(ConstDef.Num.PDB_MAX_SYNCH_SCHEMA);

		public PublishingTests(ServiceFixture service)
		{
			m_Service = service;
		}

		public void Dispose()
		{
			try { Directory.Delete(m_Folder, true); } catch (IOException) { }
		}

		/// <summary>A PdbSyncRemote on another database (PdbSyncRemote's own is static).</summary>
		private sealed class OtherDatabase : PdbSyncRemote
		{
			public OtherDatabase(string connectionString) : base(() => "127.0.0.1")
			{
				ConnectionString = connectionString;
			}
		}

		private static void Execute(string connectionString, string sql, params SqlParameter[] parameters)
		{
			using (SqlConnection conn = new SqlConnection(connectionString))
			using (SqlCommand cmd = new SqlCommand(sql, conn))
			{
				conn.Open();
				cmd.Parameters.AddRange(parameters);
				cmd.ExecuteNonQuery();
			}
		}

		private static object Scalar(string connectionString, string sql)
		{
			using (SqlConnection conn = new SqlConnection(connectionString))
			using (SqlCommand cmd = new SqlCommand(sql, conn))
			{
				conn.Open();
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>Two regions with one job each; job A has one equipment row.</summary>
		private void AddRegionsAndJobs()
		{
			if (s_DataAdded)
				return;
			Execute(m_Service.ConnectionString,
@"INSERT INTO PdbRegion (RegionGUID, Name) VALUES (@a, N'Publish A'), (@b, N'Publish B');
INSERT INTO PdbJob (JobGUID, RegionGUID, JobName, Description, DateModified) VALUES (@jobA, @a, N'Job A', NULL, '2025-01-01'), (@jobB, @b, N'Job B', N'b', '2025-01-02');
INSERT INTO PdbJobEquipment (EquipmentGUID, JobGUID, RegionGUID, EquipmentName) VALUES (NEWID(), @jobA, @a, N'Pump');",
				new SqlParameter("@a", RegionA), new SqlParameter("@b", RegionB),
				new SqlParameter("@jobA", JobA), new SqlParameter("@jobB", JobB));
			s_DataAdded = true;
		}

		/// <summary>Asks for a publish and waits until the new one is complete; returns its time.</summary>
		private static DateTime PublishAndWait(PdbSyncRemotableClient client, string robotPassword, string destination, string[] regions)
		{
			DateTime before = DateTime.UtcNow.AddSeconds(-1);
			client.PublishRegions(robotPassword, destination, regions);
			for (DateTime end = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < end; Thread.Sleep(250))
			{
				DateTime[] times = client.GetPublishedTimes(new[] { RegionA, RegionB });
				if (times.Length > 0 && times[0].ToUniversalTime() > before)
					return times[0];
			}
			throw new TimeoutException("The publish did not complete.");
		}

		/// <summary>A published file read block by block through GetPublishedData.</summary>
		private static byte[] ReadPublished(PdbSyncRemotableClient client, DateTime publishTime, string region, string tableName)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] block;
				while ((block = client.GetPublishedData(publishTime, region, tableName, ms.Length)) != null && block.Length > 0)
					ms.Write(block, 0, block.Length);
				return ms.ToArray();
			}
		}

		[Fact]
		public void RegionsPublishedToAFolderAndToS3AreReadBack()
		{
			AddRegionsAndJobs();
			PdbSyncRemotableClient client = m_Service.Login();
			string publicKey = client.GetSyncDatabaseInfoAsync().Result.PublicKey;
			string[] files = m_Schema.TableSyncOrder.Select(id => m_Schema.GetTableOps(id).TableName)
				.SelectMany(t => new[] { t, t + "_sig" }).Concat(new[] { "_PackageData", "_PackageSignature" }).ToArray();
			AmazonS3Publisher.Configuration s3 = new AmazonS3Publisher.Configuration() { AccessKeyId = "STANDIN", SecretAccessKey = "standin", Region = "us-east-1", BucketName = "pdbsync", RootPath = "published" };

			Directory.CreateDirectory(Path.Combine(m_Folder, "local"));
			using (S3Server s3Server = S3Server.Start(0, Path.Combine(m_Folder, "s3")))
			{
				Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", s3Server.Url);
				try
				{
					foreach (string destination in new[] { "LOCAL_FOLDER:" + Path.Combine(m_Folder, "local"), "AMAZON_S3:" + s3 })
					{
						client.SetPublishDestination(destination);
						Assert.Equal(destination, client.GetPublishDestination());
						DateTime t = PublishAndWait(client, null, destination, new[] { RegionA, RegionB });

						PublishInfo info = client.GetPublishInfoAsync(new[] { RegionA }).Result.First();
						Assert.Equal(t.ToUniversalTime(), info.PublishTime.ToUniversalTime());
						Assert.Equal(m_Schema.MainSchema, info.Schema.MainSchema);
						PublishApplyFrame frame = client.GetPublishApplyFrameAsync(t).Result;
						Assert.Equal(info.StartingApplyOrder, frame.StartingApplyOrder);
						Assert.Equal(info.EndingApplyOrder, frame.EndingApplyOrder);
						Assert.Equal(new[] { RegionA, RegionB, PdbDataContext.CrossRegionGUID }.OrderBy(r => r), client.GetPublishedRegionList(t).OrderBy(r => r));

						// The size of a selection is what its files and the cross-region files hold.
						int blockSize;
						long size = client.GetPublishedDataSize(t, new[] { RegionA }, out blockSize);
						Assert.Equal(256 * 1024, blockSize);
						Assert.Equal(new[] { RegionA, PdbDataContext.CrossRegionGUID }.Sum(r => files.Sum(f => (long)ReadPublished(client, t, r, f).Length)), size);

						byte[] jobs = ReadPublished(client, t, RegionA, "PdbJob");
						Assert.Equal(new[] { JobA }, JArray.Parse(Package.DecompressJson(jobs)).Select(j => (Guid)j["JobGUID"]));
						PackageSignature signature = new PackageSignature(Encoding.UTF8.GetString(ReadPublished(client, t, RegionA, "PdbJob_sig")));
						Assert.True(signature.Verify(publicKey));
						Assert.True(signature.CheckHash(jobs));

						// A table that is not published (here the one holding the private key) reads as an empty table.
						Assert.Equal("[]", Package.DecompressJson(client.GetPublishedData(t, RegionA, "PdbConfig_Local", 0)));
						Assert.Null(client.GetPublishedData(t, RegionA, "PdbConfig_Local", 1));
					}
				}
				finally
				{
					Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
				}
			}
		}

		[Fact]
		public void PublisherStreamRewritesPartOfAStoredBlock()
		{
			DateTime t = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
			using (IPublisher publisher = new LocalFolderPublisher(m_Folder))
			{
				using (PublisherStream stream = new PublisherStream(publisher, t, RegionA, "PdbJob"))
				{
					stream.Write(data, 0, data.Length);
					// Into the middle of the stored bytes: those after the write stay.
					stream.Position = 500;
					stream.Write(new byte[] { 0xFF, 0xFF }, 0, 2);
					// Past the end of the stored bytes, inside their block: the gap reads as zeros.
					stream.Position = 1200;
					stream.Write(new byte[] { 0xEE }, 0, 1);
				}
				data[500] = data[501] = 0xFF;
				byte[] expected = data.Concat(new byte[200]).Concat(new byte[] { 0xEE }).ToArray();
				Assert.Equal(expected, publisher.GetDataBlock(t, RegionA, "PdbJob", 0));
			}
		}

		[Fact]
		public void RobotPublishesAndASecondDatabaseIsSetUpFromThePublication()
		{
			AddRegionsAndJobs();
			PdbSyncRemotableClient client = m_Service.Login();
			Directory.CreateDirectory(Path.Combine(m_Folder, "robot"));
			client.SetPublishDestination("LOCAL_FOLDER:" + Path.Combine(m_Folder, "robot"));
			client.SetRobotPassword(RobotPassword);
			// The robot path runs as the account with the GUID "robot" (looked up deleted or not);
			// nothing in the code creates it, so it is added here as a deleted account that cannot log in.
			Execute(m_Service.ConnectionString,
				"IF NOT EXISTS (SELECT * FROM PdbUserAccount WHERE UserGUID = N'robot') INSERT INTO PdbUserAccount (UserGUID, UserName, Privilege, bIsDel) VALUES (N'robot', N'robot', 1, 1);");

			// A wrong password is refused (through the client a 401 would be retried for ever).
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
				Assert.Throws<SecurityException>(() => sync.PublishRegions("Wrong#Publish42"));
			DateTime t = PublishAndWait(client, RobotPassword, null, null);
			// A reader asks for the size first, as that points GetPublishedData at the current destination.
			int blockSize;
			client.GetPublishedDataSize(t, new[] { RegionA }, out blockSize);

			DatabaseInfo master = client.GetSyncDatabaseInfoAsync().Result;
			using (TdsServer server = new TdsServer(new SqlEngine(Path.Combine(m_Folder, "copy.db")), 0))
			{
				server.Start();
				string cs = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=PdbSync;User ID=sa;Password=standin;Encrypt=False", server.Port);
				using (SqlProcessor sp = new SqlProcessor(cs, true, 120, IsolationLevel.Serializable))
				{
					PdbDataContext.PerformDatabaseUpgrade(sp, m_Schema);
					sp.Commit();
				}

				using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
				{
					string masterConnection;
					sync.GetLoginClaims(ServiceFixture.AdminName, ServiceFixture.AdminPassword, out masterConnection).ActivateClaims();
				}
				using (OtherDatabase copy = new OtherDatabase(cs))
				{
					copy.ConfigurePublishedDatabase(master.DataSetID, new SyncConnectionSpec(m_Service.ServiceUri.ToString()), master.PublicKey,
						new[] { RegionA, RegionB }, new[] { RegionA }, "PJT_PARENT", null, null, null, null, PdbSettings.PDB_DB_TYPE.COPY);
					copy.EnableTableConstraints(false);
					string dataFile = Path.Combine(m_Folder, "table.bin");
					foreach (PdbDataContext.TABLE_ID id in m_Schema.TableSyncOrder)
					{
						string table = m_Schema.GetTableOps(id).TableName;
						// Cross-region data from a file with its signature, region data from a stream.
						File.WriteAllBytes(dataFile, ReadPublished(client, t, PdbDataContext.CrossRegionGUID, table));
						copy.ImportTableData(id, dataFile, Encoding.UTF8.GetString(ReadPublished(client, t, PdbDataContext.CrossRegionGUID, table + "_sig")), null, CancellationToken.None);
						using (MemoryStream ms = new MemoryStream(ReadPublished(client, t, RegionA, table)))
							copy.ImportTableData(id, ms, null, CancellationToken.None);
					}
					// Data under another file's signature is refused.
					Exception refused = Assert.ThrowsAny<Exception>(() => copy.ImportTableData(PdbDataContext.TABLE_ID.PdbJob, dataFile,
						Encoding.UTF8.GetString(ReadPublished(client, t, RegionA, "PdbJob_sig")), null, CancellationToken.None));
					Assert.Contains("does not match its signature", refused.Message);

					File.WriteAllBytes(dataFile, ReadPublished(client, t, RegionA, "_PackageData"));
					copy.ImportRegionPackage(dataFile, Encoding.UTF8.GetString(ReadPublished(client, t, RegionA, "_PackageSignature")));
					copy.EnableTableConstraints(true);
				}

				Assert.Equal(1, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM PdbJob WHERE JobGUID = '" + JobA + "'")));
				Assert.Equal(0, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM PdbJob WHERE JobGUID = '" + JobB + "'")));
				Assert.Equal(2, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM PdbRegion WHERE RegionGUID IN ('" + RegionA + "', '" + RegionB + "')")));
				Assert.Equal(1, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM _PackageHistory")));
				// The rewritten cascade trigger deletes a job but no longer its equipment.
				Execute(cs, "DELETE FROM PdbJob WHERE JobGUID = @job;", new SqlParameter("@job", JobA));
				Assert.Equal(0, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM PdbJob WHERE JobGUID = '" + JobA + "'")));
				Assert.Equal(1, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM PdbJobEquipment WHERE JobGUID = '" + JobA + "'")));
			}
		}
	}
}
