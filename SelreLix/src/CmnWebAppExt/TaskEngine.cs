using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CmnDatabaseExt;
using log4net;

namespace CmnWebAppExt
{
	//=================================================================================================
	/// <summary>
	/// What a task body gets: its row's ID and settings, the token that CancelTask cancels,
	/// and SetUserStatus to report progress (stored as the row's UserStatus XML).
	/// </summary>
	//=================================================================================================
	public class TaskContext
	{
		public TaskEngine Engine { get; internal set; }
		public long TaskID { get; internal set; }
		public string UserSettings { get; internal set; }
		public CancellationToken CancelToken { get; internal set; }

		public void SetUserStatus(XElement status)
		{
			Engine.SetUserStatus(TaskID, status);
		}
	}

	//=================================================================================================
	/// <summary>
	/// Background tasks kept in the database table _WebApp_BackgroundTask and run on thread-pool
	/// threads of this process.
	///
	/// A task is queued as a row (QUEUED) with a task type and settings. Its body is the body
	/// registered for the type (RegisterTaskType; such rows can be started by any engine on the
	/// database, also after a restart).
	/// Kick() makes the engine look for queued rows it has a body for, mark each RUNNING and run it;
	/// the row ends COMPLETED, or ERROR with the exception's message and text. QueueTask kicks
	/// itself. CancelTask cancels the body's CancelToken (or a still-queued row directly).
	/// </summary>
	//=================================================================================================
	public class TaskEngine
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private const int CommandTimeout = 120;

		private readonly object m_Lock = new object();
		private readonly Dictionary<string, Func<TaskContext, Task>> m_TaskTypes = new Dictionary<string, Func<TaskContext, Task>>();
		private readonly Dictionary<long, CancellationTokenSource> m_Running = new Dictionary<long, CancellationTokenSource>();
		private readonly HashSet<long> m_CancelledQueued = new HashSet<long>();
		private bool m_bPumping;
		private bool m_bKickAgain;

		public SqlConnectionString ConnectionString { get; private set; }

		public TaskEngine(SqlConnectionString connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>Sets the body run for queued rows of this task type.</summary>
		public void RegisterTaskType(string taskType, Func<TaskContext, Task> body)
		{
			lock (m_Lock)
			{
				m_TaskTypes[taskType] = body;
			}
		}

		/// <summary>Queues a task of a registered type and returns its ID.</summary>
		public long QueueTask(string taskType, string userSettings, string userGUID)
		{
			long taskID;
			DateTime now = DateTime.UtcNow;

			using (SqlProcessor sp = new SqlProcessor(ConnectionString, true, CommandTimeout, IsolationLevel.ReadCommitted))
			{
				taskID = sp.SqlQuery<long>(
@"INSERT INTO [dbo].[_WebApp_BackgroundTask] (TaskType, UserGUID, Status, UserStatus, UserSettings, ErrorMsg, ErrorDetail, CreateTime, UpdateTime)
VALUES (@taskType, @userGUID, @status, NULL, @userSettings, NULL, NULL, @now, @now);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);",
					DbExtensions.MakeSqlParameter("@taskType", taskType),
					DbExtensions.MakeSqlParameter("@userGUID", userGUID),
					DbExtensions.MakeSqlParameter("@status", (int)_WebApp_BackgroundTask.STATUS.QUEUED),
					DbExtensions.MakeSqlParameter("@userSettings", userSettings),
					DbExtensions.MakeSqlParameter("@now", now)
					).Single();
				sp.Commit();
			}

			Kick();
			return taskID;
		}

		/// <summary>
		/// Makes the engine look for queued tasks to start. Returns at once; the search runs on a
		/// pool thread, and a kick during a search makes it search once more.
		/// </summary>
		public void Kick()
		{
			lock (m_Lock)
			{
				if (m_bPumping)
				{
					m_bKickAgain = true;
					return;
				}
				m_bPumping = true;
			}

			// The caller's identity must not become that of the pump and the tasks it starts.
			if (ExecutionContext.IsFlowSuppressed())
			{
				Task.Run(Pump);
			}
			else
			{
				using (ExecutionContext.SuppressFlow())
				{
					Task.Run(Pump);
				}
			}
		}

		/// <summary>
		/// The task's row, or null for an unknown ID. UserStatus is filled only when
		/// bIncludeUserStatus is set.
		/// </summary>
		public _WebApp_BackgroundTask GetTaskData(long taskID, bool bIncludeUserStatus)
		{
			_WebApp_BackgroundTask task;

			using (SqlProcessor sp = new SqlProcessor(ConnectionString, false, CommandTimeout, IsolationLevel.ReadCommitted))
			{
				task = sp.SqlQueryEx<_WebApp_BackgroundTask>(
					"SELECT {ALL} FROM {TABLE} WHERE TaskID = @taskID;",
					DbExtensions.MakeSqlParameter("@taskID", taskID)
					).SingleOrDefault();
			}

			if (task != null && bIncludeUserStatus)
				task.UserStatus = String.IsNullOrEmpty(task.UserStatusXml) ? new XElement("Status") : XElement.Parse(task.UserStatusXml);

			return task;
		}

		/// <summary>
		/// Cancels the token of a task this engine runs (its body decides when to stop), and ends a
		/// still-queued task at once. Finished or unknown tasks are left as they are.
		/// </summary>
		public void CancelTask(long taskID)
		{
			lock (m_Lock)
			{
				CancellationTokenSource cts;
				if (m_Running.TryGetValue(taskID, out cts))
					cts.Cancel();
				else
					m_CancelledQueued.Add(taskID);	// a claim between here and the UPDATE below starts it cancelled
			}

			ExecuteCommitted(
@"UPDATE [dbo].[_WebApp_BackgroundTask]
SET Status = @error, ErrorMsg = @msg, UpdateTime = @now
WHERE TaskID = @taskID AND Status = @queued;",
				DbExtensions.MakeSqlParameter("@error", (int)_WebApp_BackgroundTask.STATUS.ERROR),
				DbExtensions.MakeSqlParameter("@msg", _WebApp_BackgroundTask.CancelledMessage),
				DbExtensions.MakeSqlParameter("@now", DateTime.UtcNow),
				DbExtensions.MakeSqlParameter("@taskID", taskID),
				DbExtensions.MakeSqlParameter("@queued", (int)_WebApp_BackgroundTask.STATUS.QUEUED)
				);
		}

		/// <summary>Stores a running task's progress XML (TaskContext.SetUserStatus).</summary>
		public void SetUserStatus(long taskID, XElement status)
		{
			ExecuteCommitted(
				"UPDATE [dbo].[_WebApp_BackgroundTask] SET UserStatus = @status, UpdateTime = @now WHERE TaskID = @taskID;",
				DbExtensions.MakeSqlParameter("@status", status == null ? null : status.ToString(SaveOptions.DisableFormatting)),
				DbExtensions.MakeSqlParameter("@now", DateTime.UtcNow),
				DbExtensions.MakeSqlParameter("@taskID", taskID)
				);
		}

		/// <summary>Deletes the rows of tasks that ended before the given age.</summary>
		public void PurgeFinishedTasks(TimeSpan age)
		{
			ExecuteCommitted(
				"DELETE FROM [dbo].[_WebApp_BackgroundTask] WHERE (Status = @completed OR Status = @error) AND UpdateTime < @before;",
				DbExtensions.MakeSqlParameter("@completed", (int)_WebApp_BackgroundTask.STATUS.COMPLETED),
				DbExtensions.MakeSqlParameter("@error", (int)_WebApp_BackgroundTask.STATUS.ERROR),
				DbExtensions.MakeSqlParameter("@before", DateTime.UtcNow.Subtract(age))
				);
		}

		/// <summary>Starts every queued task this engine has a body for, until no kick is pending.</summary>
		private void Pump()
		{
			while (true)
			{
				lock (m_Lock)
				{
					m_bKickAgain = false;
				}

				try
				{
					List<_WebApp_BackgroundTask> queued;
					using (SqlProcessor sp = new SqlProcessor(ConnectionString, false, CommandTimeout, IsolationLevel.ReadCommitted))
					{
						queued = sp.SqlQueryEx<_WebApp_BackgroundTask>(
							"SELECT {ALL} FROM {TABLE} WHERE Status = @queued ORDER BY TaskID;",
							DbExtensions.MakeSqlParameter("@queued", (int)_WebApp_BackgroundTask.STATUS.QUEUED)
							).ToList();
					}

					foreach (_WebApp_BackgroundTask task in queued)
					{
						Func<TaskContext, Task> body;
						lock (m_Lock)
						{
							m_TaskTypes.TryGetValue(task.TaskType, out body);
						}

						if (body != null && ClaimTask(task.TaskID))
							StartTask(task, body);
					}
				}
				catch (Exception ex)
				{
					log.SqlException(ex, "The background task engine could not start queued tasks.");
				}

				lock (m_Lock)
				{
					if (!m_bKickAgain)
					{
						m_bPumping = false;
						return;
					}
				}
			}
		}

		/// <summary>QUEUED → RUNNING in one transaction; false when the row is no longer queued.</summary>
		private bool ClaimTask(long taskID)
		{
			using (SqlProcessor sp = new SqlProcessor(ConnectionString, true, CommandTimeout, IsolationLevel.Serializable))
			{
				int? status = sp.SqlQuery<int?>(
					"SELECT Status FROM [dbo].[_WebApp_BackgroundTask] WHERE TaskID = @taskID;",
					DbExtensions.MakeSqlParameter("@taskID", taskID)
					).SingleOrDefault();
				if (status != (int)_WebApp_BackgroundTask.STATUS.QUEUED)
					return false;

				sp.ExecuteSqlWithAbort(
					"UPDATE [dbo].[_WebApp_BackgroundTask] SET Status = @running, UpdateTime = @now WHERE TaskID = @taskID;",
					DbExtensions.MakeSqlParameter("@running", (int)_WebApp_BackgroundTask.STATUS.RUNNING),
					DbExtensions.MakeSqlParameter("@now", DateTime.UtcNow),
					DbExtensions.MakeSqlParameter("@taskID", taskID)
					);
				sp.Commit();
			}
			return true;
		}

		private void StartTask(_WebApp_BackgroundTask task, Func<TaskContext, Task> body)
		{
			CancellationTokenSource cts = new CancellationTokenSource();
			lock (m_Lock)
			{
				m_Running[task.TaskID] = cts;
				if (m_CancelledQueued.Remove(task.TaskID))
					cts.Cancel();
			}

			TaskContext context = new TaskContext()
			{
				Engine = this,
				TaskID = task.TaskID,
				UserSettings = task.UserSettings,
				CancelToken = cts.Token,
			};

			Task.Run(async () =>
			{
				_WebApp_BackgroundTask.STATUS status;
				string errorMsg = null, errorDetail = null;
				try
				{
					await body(context);
					status = _WebApp_BackgroundTask.STATUS.COMPLETED;
				}
				catch (Exception ex)
				{
					status = _WebApp_BackgroundTask.STATUS.ERROR;
					errorMsg = ex is OperationCanceledException && cts.IsCancellationRequested ? _WebApp_BackgroundTask.CancelledMessage : ex.Message;
					errorDetail = ex.ToString();
				}
				finally
				{
					lock (m_Lock)
					{
						m_Running.Remove(task.TaskID);
					}
					cts.Dispose();
				}

				try
				{
					FinishTask(task.TaskID, status, errorMsg, errorDetail);
				}
				catch (Exception ex)
				{
					log.SqlException(ex, String.Format("Background task {0} ended with {1} but could not be marked so.", task.TaskID, status));
				}
			});
		}

		private void FinishTask(long taskID, _WebApp_BackgroundTask.STATUS status, string errorMsg, string errorDetail)
		{
			ExecuteCommitted(
@"UPDATE [dbo].[_WebApp_BackgroundTask]
SET Status = @status, ErrorMsg = @errorMsg, ErrorDetail = @errorDetail, UpdateTime = @now
WHERE TaskID = @taskID;",
				DbExtensions.MakeSqlParameter("@status", (int)status),
				DbExtensions.MakeSqlParameter("@errorMsg", errorMsg),
				DbExtensions.MakeSqlParameter("@errorDetail", errorDetail),
				DbExtensions.MakeSqlParameter("@now", DateTime.UtcNow),
				DbExtensions.MakeSqlParameter("@taskID", taskID)
				);
		}

		/// <summary>Runs one statement in a read-committed transaction of its own and commits it.</summary>
		private void ExecuteCommitted(string sql, params object[] parameters)
		{
			using (SqlProcessor sp = new SqlProcessor(ConnectionString, true, CommandTimeout, IsolationLevel.ReadCommitted))
			{
				sp.ExecuteSqlWithAbort(sql, parameters);
				sp.Commit();
			}
		}
	}
}
