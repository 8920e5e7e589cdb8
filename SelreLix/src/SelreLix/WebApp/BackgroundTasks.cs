using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CmnDatabaseExt;
using CmnGeneral;
using CmnWebAppExt;
using log4net;
using Newtonsoft.Json;
using PdbDataModel;

namespace SelreLix.WebApp
{
	using PdbClaims = PdbLoginCommon.PdbUserManagement.PdbClaims;

	//=================================================================================================
	/// <summary>
	/// The sync service's background tasks, run by the CmnWebAppExt.TaskEngine of the database
	/// (GetTaskEngine: one engine per connection string in this process).
	///
	/// How to write a task (BackgroundTasks is partial; put each task in its own file, as
	/// BackgroundTasks.Packages.cs and BackgroundTasks.Publish.cs do):
	///
	///   public class MyTaskSettings : BaseSettings { public string[] Regions { get; set; } }
	///
	///   // The starter: runs in the caller's call, with the caller's identity active. It returns
	///   // the task ID that MonitorAsyncTask / CancelAsyncTask / CompleteAsyncTask take.
	///   public static long MyTask(TaskEngine engine, string[] regions)
	///   {
	///     return QueueTask(engine, "MyTask", new MyTaskSettings() { Regions = regions });
	///   }
	///
	///   // The body: found by its attribute when the engine is made, run on a pool thread.
	///   [TaskBody("MyTask")]
	///   static async Task MyTaskBody(TaskRun run)
	///   {
	///     MyTaskSettings settings = run.GetSettings&lt;MyTaskSettings&gt;();
	///     TaskProgress progress = new TaskProgress("Doing it", settings.Regions.Length);
	///     foreach (...)
	///     {
	///       run.CancelToken.ThrowIfCancellationRequested();
	///       ... work on run.ConnectionString ...
	///       progress.CompletedOperations++;
	///       run.Marshaller.Report(progress);       // stored as the task's progress XML
	///     }
	///   }
	///
	/// The settings are stored as JSON (so only their public properties count). QueueTask adds the
	/// caller's claims (BaseSettings.ActiveClaims), and the body runs with them active, so
	/// RequirePrivilege and PdbClaims.ActiveUserGUID work inside it. A body that returns ends the
	/// task COMPLETED; an exception ends it ERROR with the exception's message (for cancellation,
	/// _WebApp_BackgroundTask.CancelledMessage).
	/// </summary>
	//=================================================================================================
	public static partial class BackgroundTasks
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>How long ended tasks stay readable, and how often HandleAutomaticTasks purges them.</summary>
		private static readonly TimeSpan FinishedTaskLifetime = TimeSpan.FromDays(7);
		private static readonly TimeSpan PurgeInterval = TimeSpan.FromHours(1);

		private static readonly ConcurrentDictionary<string, TaskEngine> s_Engines = new ConcurrentDictionary<string, TaskEngine>();
		private static readonly ConcurrentDictionary<TaskEngine, DateTime> s_LastPurge = new ConcurrentDictionary<TaskEngine, DateTime>();

		//=============================================================================================
		/// <summary>Marks a static method "Task Body(TaskRun run)" as the body of a task type.</summary>
		//=============================================================================================
		[AttributeUsage(AttributeTargets.Method)]
		public sealed class TaskBodyAttribute : Attribute
		{
			public string TaskType { get; private set; }

			public TaskBodyAttribute(string taskType)
			{
				TaskType = taskType;
			}
		}

		//=============================================================================================
		/// <summary>Settings every task is queued with; derive a task's own settings from this.</summary>
		//=============================================================================================
		public class BaseSettings
		{
			/// <summary>Who queued the task (without the session token).</summary>
			public PdbClaims ActiveClaims { get; set; }
		}

		//=============================================================================================
		/// <summary>
		/// A running task as its body sees it. As IProgressManager, Marshaller stores each reported
		/// TaskProgress as the task's progress XML (an OperationProgress element named Progress,
		/// which PdbSyncDirect.MonitorAsyncTask reads), and CancelToken is the engine's token.
		/// </summary>
		//=============================================================================================
		public sealed class TaskRun : IProgressManager, IProgress<TaskProgress>
		{
			private TaskContext m_Context;

			internal TaskRun(TaskContext context)
			{
				m_Context = context;
			}

			public SqlConnectionString ConnectionString { get { return m_Context.Engine.ConnectionString; } }
			public CancellationToken CancelToken { get { return m_Context.CancelToken; } }
			public IProgress<TaskProgress> Marshaller { get { return this; } }

			public T GetSettings<T>() where T : BaseSettings
			{
				return JsonConvert.DeserializeObject<T>(m_Context.UserSettings);
			}

			/// <summary>Stores the progress; a sub-task reports under its parent's title.</summary>
			public void Report(TaskProgress value)
			{
				Report(new OperationProgress()
				{
					TaskDescription = value.Parent != null ? value.Parent.Title : value.Title,
					SubtaskDescription = value.Parent != null ? value.Title : null,
					TotalOperations = value.TotalOperations,
					CompletedOperations = value.CompletedOperations,
				});
			}

			public void Report(OperationProgress progress)
			{
				m_Context.SetUserStatus(progress.ToXElement("Progress"));
			}
		}

		/// <summary>
		/// The engine of this database, made on first use with every [TaskBody] method registered.
		/// </summary>
		public static TaskEngine GetTaskEngine(SqlConnectionString connectionString)
		{
			return s_Engines.GetOrAdd(connectionString?.Full ?? "", key =>
			{
				TaskEngine engine = new TaskEngine(connectionString);
				foreach (MethodInfo method in typeof(BackgroundTasks).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				{
					TaskBodyAttribute attr = method.GetCustomAttribute<TaskBodyAttribute>();
					if (attr == null)
						continue;
					Func<TaskRun, Task> body = (Func<TaskRun, Task>)method.CreateDelegate(typeof(Func<TaskRun, Task>));
					engine.RegisterTaskType(attr.TaskType, context => RunBody(body, context));
				}
				return engine;
			});
		}

		/// <summary>
		/// Called on every service call before the engine is kicked: once an hour (the first time an
		/// hour after the engine is first seen here) it deletes, on a pool thread, the rows of tasks
		/// that ended more than seven days ago.
		/// </summary>
		public static void HandleAutomaticTasks(TaskEngine engine)
		{
			DateTime now = DateTime.UtcNow;
			DateTime last = s_LastPurge.GetOrAdd(engine, now);
			if (now - last < PurgeInterval || !s_LastPurge.TryUpdate(engine, now, last))
				return;

			Task.Run(() =>
			{
				try
				{
					engine.PurgeFinishedTasks(FinishedTaskLifetime);
				}
				catch (Exception ex)
				{
					log.SqlException(ex, "Could not purge finished background tasks.");
				}
			});
		}

		/// <summary>The part of a task's UserSettings that every task has.</summary>
		public static BaseSettings GetBaseSettings(string userSettings)
		{
			return JsonConvert.DeserializeObject<BaseSettings>(userSettings);
		}

		/// <summary>
		/// Queues a task of a [TaskBody] type with the settings and the caller's claims; returns
		/// the task ID.
		/// </summary>
		public static long QueueTask(TaskEngine engine, string taskType, BaseSettings settings)
		{
			PdbClaims claims = PdbClaims.FindActiveClaims();
			if (claims != null)
			{
				claims.SessionToken = null;
				claims.SignatureKey = null;
			}
			settings.ActiveClaims = claims;
			return engine.QueueTask(taskType, JsonConvert.SerializeObject(settings), claims?.UserGUID);
		}

		private static async Task RunBody(Func<TaskRun, Task> body, TaskContext context)
		{
			GetBaseSettings(context.UserSettings).ActiveClaims?.ActivateClaims();
			await body(new TaskRun(context));
		}
	}
}
