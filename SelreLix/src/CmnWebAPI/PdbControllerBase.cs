using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace CmnWebAPI
{
	/// <summary>
	/// Base of the web API controllers. Each action calls PreMethodHandler before its work and
	/// PostMethodHandler after it, and turns any exception into an ExceptionInfo through
	/// ErrorHandler, which it returns inside an HTTP 200 reply.
	/// </summary>
	public abstract class PdbControllerBase : ControllerBase
	{
		/// <summary>
		/// Turns an exception into the ExceptionInfo sent back to the client.
		/// </summary>
		public Func<Exception, Task<ExceptionInfo>> ErrorHandler { get; set; }
		/// <summary>
		/// Runs before an action's work, given the action's name.
		/// </summary>
		public Func<string, Task> PreMethodHandler { get; set; }
		/// <summary>
		/// Runs after an action's work succeeded, given the action's name.
		/// </summary>
		public Func<string, Task> PostMethodHandler { get; set; }

		/// <summary>
		/// Fills "Message", "ExceptionType" and "StackTrace" from the exception. An
		/// AggregateException around a single exception (a blocking wait on a task) is reported as
		/// the exception it wraps.
		/// </summary>
		public static Task<ExceptionInfo> DefaultErrorHandler(Exception ex)
		{
			while(ex is AggregateException && ((AggregateException)ex).InnerExceptions.Count == 1)
			{
				ex = ex.InnerException;
			}
			ExceptionInfo info = new ExceptionInfo();
			info["Message"] = ex.Message;
			info["ExceptionType"] = ex.GetType().FullName;
			info["StackTrace"] = ex.StackTrace;
			return Task.FromResult(info);
		}
	}
}
