using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace CmnGeneral
{
	/// <summary>
	/// Blocking waits on tasks, and retrying of operations that may fail for a while.
	/// </summary>
	public static class TaskExtensions
	{
		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Waits for the task and throws its own exception rather than an AggregateException.
		/// </summary>
		public static void WaitAndUnwrapException(this Task task)
		{
			task.GetAwaiter().GetResult();
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Waits for the task and returns its result, throwing its own exception rather than an
		/// AggregateException.
		/// </summary>
		public static T WaitAndUnwrapException<T>(this Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}

		//=============================================================================================================
		/// <summary>
		/// One failed try, as handed to RetryOptions.ReportError.
		/// </summary>
		public class RetryErrorInfo
		{
			public Exception Error { get; set; }
		}

		//=============================================================================================================
		/// <summary>
		/// How PerformWithRetry retries.
		/// </summary>
		public class RetryOptions
		{
			/// <summary>Wait before the first retry that backs off; a zero value backs off from one second.</summary>
			public TimeSpan MinimumDelay { get; set; } = TimeSpan.Zero;
			/// <summary>The longest wait between two tries.</summary>
			public TimeSpan MaximumDelay { get; set; } = TimeSpan.FromMinutes(1);
			/// <summary>Tries in all, the first one included.</summary>
			public int MaximumTries { get; set; } = 3;
			/// <summary>Doubles the wait after each failed try once TriesBeforeBackoff tries have failed.</summary>
			public bool ExponentialBackoff { get; set; } = true;
			/// <summary>Tries made before the back-off starts; the waits before it are MinimumDelay.</summary>
			public int TriesBeforeBackoff { get; set; } = 1;
			/// <summary>Called on every failed try.</summary>
			public Action<RetryErrorInfo> ReportError { get; set; }
			/// <summary>Ends the waiting between tries with an OperationCanceledException.</summary>
			public CancellationToken? CancellationToken { get; set; }
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Runs the action until it succeeds or options.MaximumTries tries have failed; the last failure
		/// is rethrown with its original stack trace. Every failure goes to options.ReportError.
		/// </summary>
		public static void PerformWithRetry(Action action, RetryOptions options)
		{
			CancellationToken cancel = options.CancellationToken ?? System.Threading.CancellationToken.None;

			for (int nTry = 1; ; nTry++)
			{
				try
				{
					action();
					return;
				}
				catch (Exception ex)
				{
					if (options.ReportError != null)
						options.ReportError(new RetryErrorInfo() { Error = ex });

					if (nTry >= options.MaximumTries)
						ExceptionDispatchInfo.Capture(ex).Throw();

					Task.Delay(GetRetryDelay(options, nTry), cancel).GetAwaiter().GetResult();
				}
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		// The wait after failed try nTry (1-based): MinimumDelay for the first TriesBeforeBackoff tries, then
		// doubling from MinimumDelay (one second when that is zero), never more than MaximumDelay.
		private static TimeSpan GetRetryDelay(RetryOptions options, int nTry)
		{
			TimeSpan delay = options.MinimumDelay;
			if (options.ExponentialBackoff && nTry >= options.TriesBeforeBackoff)
			{
				TimeSpan baseDelay = options.MinimumDelay > TimeSpan.Zero ? options.MinimumDelay : TimeSpan.FromSeconds(1);
				int nDoublings = Math.Min(nTry - options.TriesBeforeBackoff, 20);
				delay = TimeSpan.FromTicks(baseDelay.Ticks << nDoublings);
			}
			return delay > options.MaximumDelay ? options.MaximumDelay : delay;
		}
	}
}
