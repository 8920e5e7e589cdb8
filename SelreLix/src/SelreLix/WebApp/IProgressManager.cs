using System;
using System.Threading;
using PdbDataModel;

namespace SelreLix.WebApp
{
	/// <summary>
	/// What a long operation reports to and is cancelled through: a status window on the desktop,
	/// or the task engine's row for a background task (BackgroundTasks.TaskRun).
	/// </summary>
	public interface IProgressManager
	{
		CancellationToken CancelToken { get; }
		IProgress<TaskProgress> Marshaller { get; }
	}
}
