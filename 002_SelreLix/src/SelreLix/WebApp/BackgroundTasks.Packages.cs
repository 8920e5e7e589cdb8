using System;
using System.Data;
using System.Threading.Tasks;
using CmnDatabaseExt;
using CmnWebAppExt;

namespace SelreLix.WebApp
{
	//=================================================================================================
	/// <summary>
	/// Package tasks: applying an uploaded session, packaging local changes, re-applying rejected
	/// changes. The starters are complete; the bodies belong to the package issue and throw
	/// NotSupportedException until it lands (the task then ends ERROR with that message).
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

		[TaskBody("ApplySessionData")]
		private static Task ApplySessionDataBody(TaskRun run)
		{
			throw new NotSupportedException("Applying session data is not implemented yet.");
		}

		[TaskBody("PackageLocalChanges")]
		private static Task PackageLocalChangesBody(TaskRun run)
		{
			throw new NotSupportedException("Packaging local changes is not implemented yet.");
		}

		[TaskBody("ReapplyRejectedChanges")]
		private static Task ReapplyRejectedChangesBody(TaskRun run)
		{
			throw new NotSupportedException("Re-applying rejected changes is not implemented yet.");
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
