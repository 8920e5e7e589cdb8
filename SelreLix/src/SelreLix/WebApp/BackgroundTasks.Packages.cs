using System;
using System.Data;
using System.Threading.Tasks;
using CmnDatabaseExt;
using CmnWebAppExt;
using PdbDataModel;

namespace SelreLix.WebApp
{
	//=================================================================================================
	/// <summary>
	/// Package tasks: applying an uploaded session, packaging local changes, re-applying rejected
	/// changes. Each body does its work in one PdbDataContext transaction (the data-side methods
	/// take the package lock).
	/// </summary>
	//=================================================================================================
	public static partial class BackgroundTasks
	{
		/// <summary>Sessions left unfinished this long are abandoned.</summary>
		private static readonly TimeSpan SessionInactivityLimit = TimeSpan.FromDays(1);

		public class ApplySessionDataSettings : BaseSettings
		{
			public long SessionID { get; set; }
			public bool Rollback { get; set; }
		}

		public class PackageLocalChangesSettings : BaseSettings
		{
			public string Description { get; set; }
		}

		public class ReapplyRejectedChangesSettings : BaseSettings
		{
			public Guid PackageID { get; set; }
		}

		/// <summary>Queues applying a finalized upload session; returns the task ID.</summary>
		public static long ApplySessionData(TaskEngine engine, long sessionID, bool bRollback)
		{
			return QueueTask(engine, "ApplySessionData", new ApplySessionDataSettings() { SessionID = sessionID, Rollback = bRollback });
		}

		/// <summary>Queues packaging the database's unpackaged changes; returns the task ID.</summary>
		public static long PackageLocalChanges(TaskEngine engine, string description)
		{
			return QueueTask(engine, "PackageLocalChanges", new PackageLocalChangesSettings() { Description = description });
		}

		/// <summary>Queues re-applying the rejected changes of a package; returns the task ID.</summary>
		public static long ReapplyRejectedChanges(TaskEngine engine, Guid packageID)
		{
			return QueueTask(engine, "ReapplyRejectedChanges", new ReapplyRejectedChangesSettings() { PackageID = packageID });
		}

		/// <summary>
		/// Applies the packages of a finalized session (PdbDataContext.ApplySessionData: signature and
		/// hash checked, row changes applied, appended to the history, session removed) in one
		/// transaction, committed, or rolled back when the session was finalized with rollback.
		/// Cancellation is seen between packages.
		/// </summary>
		[TaskBody("ApplySessionData")]
		private static Task ApplySessionDataBody(TaskRun run)
		{
			ApplySessionDataSettings settings = run.GetSettings<ApplySessionDataSettings>();
			using (PdbDataContext db = new PdbDataContext(run.ConnectionString, null, false, false, false, false))
			{
				// No progress is stored while the transaction is open: that write would wait for it.
				run.CancelToken.ThrowIfCancellationRequested();
				db.ApplySessionData(settings.SessionID, (done, total) => run.CancelToken.ThrowIfCancellationRequested());
				if (settings.Rollback)
					db.Rollback();
				else
					db.Commit();
			}
			return Task.CompletedTask;
		}

		/// <summary>Turns the unpackaged local changes into one signed active package.</summary>
		[TaskBody("PackageLocalChanges")]
		private static Task PackageLocalChangesBody(TaskRun run)
		{
			PackageLocalChangesSettings settings = run.GetSettings<PackageLocalChangesSettings>();
			using (PdbDataContext db = new PdbDataContext(run.ConnectionString, null, false, false, false, false))
			{
				db.PackageLocalChanges(settings.Description);
				db.Commit();
			}
			return Task.CompletedTask;
		}

		/// <summary>Applies the changes of a package that could not be applied before, again.</summary>
		[TaskBody("ReapplyRejectedChanges")]
		private static Task ReapplyRejectedChangesBody(TaskRun run)
		{
			ReapplyRejectedChangesSettings settings = run.GetSettings<ReapplyRejectedChangesSettings>();
			using (PdbDataContext db = new PdbDataContext(run.ConnectionString, null, false, false, false, false))
			{
				db.ReapplyUnresolvedChanges(settings.PackageID);
				db.Commit();
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Deletes upload sessions that were never finalized and have been inactive for a day, with
		/// their data. Finalized sessions are left to their ApplySessionData task.
		/// </summary>
		public static Task CleanupInactiveSessionsAsync(TaskEngine engine)
		{
			return Task.Run(() =>
			{
				using (SqlProcessor sp = new SqlProcessor(engine.ConnectionString, true, 120, IsolationLevel.Serializable))
				{
					sp.ExecuteSqlWithAbort(
@"DELETE FROM [dbo].[_ActiveSessionData]
WHERE SessionID IN (SELECT SessionID FROM [dbo].[_ActiveSessions] WHERE CompletedTime IS NULL AND LastActiveTime < @before);
DELETE FROM [dbo].[_ActiveSessions]
WHERE CompletedTime IS NULL AND LastActiveTime < @before;",
						DbExtensions.MakeSqlParameter("@before", DateTime.UtcNow.Subtract(SessionInactivityLimit))
						);
					sp.Commit();
				}
			});
		}
	}
}
