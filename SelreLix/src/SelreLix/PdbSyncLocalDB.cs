/*
 * Treats a local SQL database as a sync target, and checks and upgrades its schema before use. The
 * constructor sets the connection and description, and no claims are active until SetRemoteClaims
 * supplies them. ValidateSchemaAsync reads the stored main, sync and procedure schema numbers and
 * decides whether an upgrade is needed. It asks the user unless only the procedure schema is
 * behind, optionally backs up a LocalDB file, and runs UpgradeDatabaseAsync inside a modal
 * progress form. UpgradeDatabaseAsync first runs a counting pass, so it can report progress
 * against a known total. It then applies the upgrade and reads the schema back before committing.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using log4net;
using CmnGeneral;
using CmnDatabaseExt;
using PdbLoginCommon;
using PdbDataModel;
using PdbDataModel.Entities;

namespace SelreLix
{
	//#################################################################################################################
	//=================================================================================================================
	public partial class PdbSyncLocalDB : PdbSyncDirect
	{
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		//-------------------------------------------------------------------------------------------------------------
		public override bool IsRemoteClient
		{
			// This endpoint always talks to the database directly, never through a remote client.
			get { return(false); }
		}
		//-------------------------------------------------------------------------------------------------------------
		public PdbSyncLocalDB(SqlConnectionString nameOrConnectionString) : base()
		{
			m_Limits = new PdbSyncLimits();
			this.Description = nameOrConnectionString.Short;
			this.ConnectionString = nameOrConnectionString;
			// Claims stay null until SetRemoteClaims sets them.
			this.ActiveClaims = null;
		}
		//-------------------------------------------------------------------------------------------------------------
		public void SetRemoteClaims(PdbUserManagement.PdbClaims claims)
		{
			this.ActiveClaims = claims;
		}
	}

	//#################################################################################################################
	//=================================================================================================================
	public partial class PdbSyncLocalDB
	{
		//-------------------------------------------------------------------------------------------------------------
		public async Task<int> ValidateSchemaAsync(IInvokeWindow parentWindow)
		{
			int dbSchema = 1;
			int syncSchema = 0;
			int procSchema = 0;

			await Task.Run(() =>
			{
				using (SqlProcessor pr = new SqlProcessor(this.ConnectionString, false, 60, IsolationLevel.Serializable))
					PdbSettings.GetSchema(pr, out dbSchema, out syncSchema, out procSchema);
			});

			// The target schema is chosen from the stored main schema number.
			IPdbSchema defaultSchema = PdbSchema.GetDefaultSchema(dbSchema);

			// An upgrade is offered only when the database is nonzero, no part is newer than this
			// build supports, and at least one part is older. Otherwise the stored main schema is
			// returned unchanged, whether it is current, newer or zero.
			if (dbSchema <= defaultSchema.MainSchema && syncSchema <= PdbSchema.CurrentSyncSchema && procSchema <= PdbSchema.CurrentProcSchema && dbSchema != 0 &&
				(dbSchema != defaultSchema.MainSchema || syncSchema != PdbSchema.CurrentSyncSchema || procSchema != PdbSchema.CurrentProcSchema))
			{
				bool bUpdate = false;
				// A backup is made only for LocalDB connections.
				bool bCreateBackup = this.ConnectionString.IsLocalDB;

				// When only the procedure schema is behind, the update runs silently and without a
				// backup.
				if (dbSchema == defaultSchema.MainSchema && syncSchema == PdbSchema.CurrentSyncSchema)
				{
					bUpdate = true;
					bCreateBackup = false;
				}
				else
				{
					// The prompt runs on the window thread and defaults to No.
					parentWindow.ExecWindowThread(() =>
						bUpdate = MessageBox.Show(parentWindow,
							$"'{this.ConnectionString}' is from a previous version of RaldaVo.  In order for the current version to open it, a schema update is required.\n\nUpdate now?",
							"RaldaVo",
							MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
				}

				// Declining returns 1 in place of the stored main schema.
				if (bUpdate)
				{
					// StatusForm runs this, and it overwrites the captured dbSchema with the
					// schema read back after the upgrade.
					async Task updateTask(IProgressManager progressManager)
					{
						TaskProgress progress = new TaskProgress("Upgrade database", 0);

						if (bCreateBackup)
						{
							TaskProgress backupProgress = progress.CreateSubTask($"Creating backup for \"{ConnectionString}\"", 1);
							progressManager.Marshaller.Report(backupProgress);

							await Task.Run(()=>
							{
								string srcPath = ConnectionString.GetDatabaseName();
								string srcDir = Path.GetDirectoryName(srcPath);
								string srcBase = Path.GetFileNameWithoutExtension(srcPath);
								string srcExt = Path.GetExtension(srcPath);
								// For example, "x.mdf" is copied to "x_BeforeUpgrade.mdf" in the
								// same folder, overwriting any earlier backup.
								string dstPath = Path.Combine(srcDir, srcBase + "_BeforeUpgrade" + srcExt);

								// The database is first detached through a separate instance-level
								// connection before its file is copied.
								using (SqlProcessor pr = new SqlProcessor("data source=(localdb)\\RaldaVo;integrated security=True;MultipleActiveResultSets=True;App=PdbSync"))
									pr.DetachDatabase(srcPath, true);

								File.Copy(srcPath, dstPath, true);
							});

							backupProgress.CompletedOperations = backupProgress.TotalOperations;
							progressManager.Marshaller.Report(backupProgress);
						}

						dbSchema = await UpgradeDatabaseAsync(ConnectionString, defaultSchema, progressManager, progress);
						progress.AddMessage("Upgrade complete.");
						progressManager.Marshaller.Report(progress);
					}

					parentWindow.ExecWindowThread(() =>
					{
						using (StatusForm progressForm = new StatusForm(updateTask))
						{
							progressForm.Text = "Upgrading Database";
							progressForm.ShowDialog(parentWindow);
						}
					});
				}
				else
					dbSchema = 1;
			}

			return(dbSchema);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// This function upgrades an existing database to the schema specified in the PdbDataModel assembly.
		/// </summary>
		/// <param name="connectionString">Connection information for database to be updated.</param>
		/// <param name="schema">Schema revision to update the database to.</param>
		/// <param name="progressManager">Controls progress tracking and reporting.</param>
		/// <param name="taskProgress">Tracking object for task progress reporting.</param>
		/// <returns>The database schema read back after the upgrade.</returns>
		//-------------------------------------------------------------------------------------------------------------
		public static async Task<int> UpgradeDatabaseAsync(SqlConnectionString connectionString, IPdbSchema schema,
			IProgressManager progressManager, TaskProgress? taskProgress)
		{
			IProgress<TaskProgress?> progressMarshaller = progressManager.Marshaller;
			CancellationToken cancellationToken = progressManager.CancelToken;

			int dbSchema = 1;
			int syncSchema = 0;
			int procSchema = 0;

			long operationCount = 0;

			// The evaluation step counts as one operation, and it is marked complete once counting
			// ends.
			var countProgress = taskProgress.CreateSubTask("Evaluate operation count", 1);
			progressMarshaller.Report(countProgress);

			// Compute the total number of database statements to execute during the operation, so that we can report overall progress!
			await Task.Run(()=>
			{
				using (SqlProcessor pr = new SqlProcessor(connectionString, false, 600, IsolationLevel.Serializable))
				using (SqlProcessor prCount = SqlProcessor.CreateCountOnlyProcessor(pr))
				{
					PdbDataContext.PerformDatabaseUpgrade(prCount, schema);
					operationCount = prCount.CommandsProcessed;
				}
			});

			countProgress.CompletedOperations = 1;
			progressMarshaller.Report(countProgress);

			TaskProgress? upgradeProgress = taskProgress.CreateSubTask($"Upgrade schema for \"{connectionString}\"", operationCount);
			progressMarshaller.Report(upgradeProgress);

			await Task.Run(()=>
			{
				// Unlike the counting pass, this processor is opened with true, and its work takes
				// effect only when Commit runs.
				using (SqlProcessor pr = new SqlProcessor(connectionString, true, 600, IsolationLevel.Serializable))
				{
					// The callback reports commands completed so far against the counted total,
					// and the cancellation token lets the progress form stop the upgrade.
					PdbDataContext.PerformDatabaseUpgrade(pr, schema, progress =>
					{
						upgradeProgress.CompletedOperations = progress;
						progressMarshaller.Report(upgradeProgress);
					}, cancellationToken);

					// The schema is read back inside the same processor before committing, so the
					// returned value reflects the upgraded state.
					PdbSettings.GetSchema(pr, out dbSchema, out syncSchema, out procSchema);
					pr.Commit();
				}
			});

			// Progress is forced to full in case the callback count falls short of the counted
			// total.
			upgradeProgress.CompletedOperations = upgradeProgress.TotalOperations;
			progressMarshaller.Report(upgradeProgress);

			return(dbSchema);
		}
	}
}
