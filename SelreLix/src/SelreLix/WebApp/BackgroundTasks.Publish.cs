using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CmnDatabaseExt;
using CmnWebAppExt;
using Newtonsoft.Json.Linq;
using PdbDataModel;
using PdbDataModel.ChangePackager;
using PdbDataModel.Entities;

namespace SelreLix.WebApp
{
	//=================================================================================================
	/// <summary>
	/// Publishing regions: a snapshot of each selected region is written to a publish destination
	/// (PublishDestination text, "LOCAL_FOLDER:..." or "AMAZON_S3:..."), where PdbSyncDirect's
	/// GetPublished* calls read it and a new database is set up from it (ImportTableData,
	/// ImportRegionPackage).
	///
	/// Per region, under the publish time, every table of the schema's sync order is written as
	/// "&lt;TableName&gt;" (GZip-compressed JSON array of rows, column name to value, the form
	/// PdbDataContext.ImportTableData reads) and "&lt;TableName&gt;_sig" (UTF-8 text of a PackageSignature
	/// over the compressed bytes, signed with the local "Private key"). A table with a region column
	/// holds the rows of that region (REGION_CRS_____ also takes the rows without a region); a table
	/// without one is written whole to REGION_CRS_____ and empty ("[]") to the other regions.
	/// "_PackageData"/"_PackageSignature" are the newest master package of the history that concerns
	/// the region, as stored (the input of ImportRegionPackage), so the new database's history starts
	/// there. The region list and the publish info (schema, apply orders from the oldest region package
	/// to the newest package of the history) are written before the data, the regions are closed with
	/// their total sizes after it, and then all but the newest PublishedSetsKept publishes are removed.
	/// The database is read in one transaction that holds the package lock, so no package is
	/// committed while the snapshot is taken.
	/// </summary>
	//=================================================================================================
	public static partial class BackgroundTasks
	{
		/// <summary>How many publishes (the new one included) RemoveOldFiles keeps at the destination.</summary>
		private const int PublishedSetsKept = 3;

		public class PublishRegionsSettings : BaseSettings
		{
			public string[] Regions { get; set; }
			public string Destination { get; set; }
			public DateTime PublishTime { get; set; }
		}

		/// <summary>Queues publishing the regions to the destination; returns the task ID.</summary>
		public static long PublishRegions(TaskEngine engine, string[] regions, string destination, DateTime publishTimeUtc)
		{
			return QueueTask(engine, "PublishRegions", new PublishRegionsSettings() { Regions = regions, Destination = destination, PublishTime = publishTimeUtc });
		}

		[TaskBody("PublishRegions")]
		private static Task PublishRegionsBody(TaskRun run)
		{
			PublishRegionsSettings settings = run.GetSettings<PublishRegionsSettings>();
			// Whole seconds, as in the publish's folder name: the time comes back from clients (BSON keeps
			// milliseconds) and GetPublishApplyFrameAsync matches it exactly.
			DateTime publishTime = new DateTime(settings.PublishTime.Ticks - settings.PublishTime.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			// GetPublishedDataSize always counts REGION_CRS_____, so it is always published.
			string[] regions = settings.Regions.Union(new string[] { PdbDataContext.CrossRegionGUID }).ToArray();

			// Every file is read, compressed and signed first, and the transaction ended, before
			// anything is written or reported: the package lock is held no longer than the reading.
			PublishInfo info;
			Dictionary<string, List<KeyValuePair<string, byte[]>>> regionFiles = new Dictionary<string, List<KeyValuePair<string, byte[]>>>();
			using (PdbDataContext db = new PdbDataContext(run.ConnectionString, null, false, false, false, false))
			{
				db.AcquirePackageLock();

				IPdbSchema schema = db.Schema;
				string privateKey = db.GetLocalSetting("Private key");
				if (privateKey == null)
					throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The private key is missing!");
				long endingApplyOrder = db._PackageHistory.AsNoTracking().Max(p => (long?)p.ApplyOrder) ?? 0;
				long startingApplyOrder = endingApplyOrder;

				using (SqlProcessor sp = db.AsSqlProcessor())
				{
					foreach (string region in regions)
					{
						List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
						foreach (PdbDataContext.TABLE_ID tableID in schema.TableSyncOrder)
						{
							run.CancelToken.ThrowIfCancellationRequested();
							TableOps ops = schema.GetTableOps(tableID);
							byte[] data = Package.CompressJson(ReadRegionRows(sp, db.Database.CommandTimeout ?? 30, ops, region).ToString(Newtonsoft.Json.Formatting.None));

							PackageSignature signature = new PackageSignature();
							signature.Data.ApplyOrder = endingApplyOrder;
							signature.Data.UserGUID = "";
							signature.Data.SignatureTime = publishTime;
							signature.Data.AffectedRegion = region;
							signature.Data.HashValue = PackageSignature.ComputeHash(data);
							signature.Sign(privateKey);

							files.Add(new KeyValuePair<string, byte[]>(ops.TableName, data));
							files.Add(new KeyValuePair<string, byte[]>(ops.TableName + "_sig", Encoding.UTF8.GetBytes(signature.ToString())));
						}

						_PackageHistoryEntry package = db.GetLatestMasterPackageAsync(new string[] { region }).GetAwaiter().GetResult();
						if (package == null)
							throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The package history is empty!");
						startingApplyOrder = Math.Min(startingApplyOrder, package.ApplyOrder);
						files.Add(new KeyValuePair<string, byte[]>("_PackageData", package.PackageData));
						files.Add(new KeyValuePair<string, byte[]>("_PackageSignature", Encoding.UTF8.GetBytes(package.Signature)));
						regionFiles[region] = files;
					}
				}

				int mainSchema, syncSchema, procSchema;
				db.GetSchema(out mainSchema, out syncSchema, out procSchema);
				info = new PublishInfo()
				{
					PublishTime = publishTime,
					Schema = new SchemaInfo() { MainSchema = mainSchema, SyncSchema = syncSchema, ProcSchema = procSchema },
					StartingApplyOrder = startingApplyOrder,
					EndingApplyOrder = endingApplyOrder,
				};
				db.Commit();
			}

			using (IPublisher publisher = PublishDestination.Parse(settings.Destination).CreatePublisher())
			{
				// The region list and the publish info go first: the publish stays hidden until its regions
				// are closed, and readers never look for a file that is not there yet (a missing object
				// is retried for minutes on S3).
				publisher.SetRegionList(publishTime, regions);
				publisher.SetPublishInfo(info);

				TaskProgress progress = new TaskProgress("Publishing regions", regionFiles.Values.Sum(f => f.Count));
				run.Marshaller.Report(progress);
				foreach (var region in regionFiles)
				{
					foreach (var file in region.Value)
					{
						run.CancelToken.ThrowIfCancellationRequested();
						using (PublisherStream stream = new PublisherStream(publisher, publishTime, region.Key, file.Key))
						{
							stream.Write(file.Value, 0, file.Value.Length);
						}
						progress.CompletedOperations++;
						run.Marshaller.Report(progress);
					}
				}

				// REGION_CRS_____ is closed first: every reader of a region's size also reads its size.
				foreach (string region in regions.OrderBy(r => r == PdbDataContext.CrossRegionGUID ? 0 : 1))
					publisher.CloseRegion(publishTime, region, regionFiles[region].Sum(f => (long)f.Value.Length));
				publisher.RemoveOldFiles(PublishedSetsKept, publishTime);
			}
			return Task.CompletedTask;
		}

		/// <summary>The table's rows of the region as a JSON array of objects, column name to value, in key order.</summary>
		private static JArray ReadRegionRows(SqlProcessor sp, int commandTimeout, TableOps ops, string region)
		{
			JArray rows = new JArray();
			bool bCrossRegion = region == PdbDataContext.CrossRegionGUID;
			if (ops.RegionColumn == null && !bCrossRegion)
				return rows;

			string sql = string.Format("SELECT {0} FROM [dbo].[{1}]", string.Join(", ", ops.Columns.Select(c => "[" + c.Key + "]")), ops.TableName);
			if (ops.RegionColumn != null)
				sql += string.Format(bCrossRegion ? " WHERE [{0}] = @region OR [{0}] IS NULL" : " WHERE [{0}] = @region", ops.RegionColumn);
			if (ops.KeyColumns.Length > 0)
				sql += " ORDER BY " + string.Join(", ", ops.KeyColumns.Select(k => "[" + k + "]"));

			using (SqlCommand cmd = new SqlCommand(sql, sp.Connection, sp.Transaction))
			{
				cmd.CommandTimeout = commandTimeout;
				cmd.Parameters.Add(DbExtensions.MakeSqlParameter("@region", region));
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						JObject row = new JObject();
						for (int i = 0; i < reader.FieldCount; i++)
							row.Add(reader.GetName(i), reader.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(reader.GetValue(i)));
						rows.Add(row);
					}
				}
			}
			return rows;
		}
	}
}
