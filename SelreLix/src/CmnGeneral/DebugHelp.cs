using System;
using System.Diagnostics;

using log4net;

namespace CmnGeneral
{
	/// <summary>
	/// Helpers for raising, tracing and logging errors.
	/// </summary>
	public static class DebugHelp
	{
		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Creates (does not throw) an exception whose message is the formatted text; callers write
		/// <c>throw DebugHelp.NEW_EXCEPTION(...)</c>. With no arguments the format is the message as it is.
		/// </summary>
		public static Exception NEW_EXCEPTION(string format, params object[] args)
		{
			return new Exception(FormatText(format, args));
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the formatted text to the trace listeners.
		/// </summary>
		public static void TRACE(string format, params object[] args)
		{
			Trace.Write(FormatText(format, args));
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Logs an exception that was caught and handled, with its stack trace.
		/// </summary>
		public static void StdException(ILog log, Exception ex)
		{
			log.Error(ex.Message, ex);
		}

		//-------------------------------------------------------------------------------------------------------------
		private static string FormatText(string format, object[] args)
		{
			return (args == null || args.Length == 0) ? format : string.Format(format, args);
		}
	}
}
