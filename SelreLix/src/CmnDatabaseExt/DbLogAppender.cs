using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace CmnDatabaseExt
{
	/// <summary>
	/// A log4net appender that keeps the events it is given and writes them to the table _WebApp_Log of
	/// the database at ConnectionString when FlushLog runs (LogFlushTask runs it periodically). It is added
	/// to log4net by configuration, as type "CmnDatabaseExt.DbLogAppender, SelreLix".
	/// </summary>
	public class DbLogAppender : AppenderSkeleton
	{
		private static readonly ConcurrentQueue<LoggingEvent> m_PendingEvents = new ConcurrentQueue<LoggingEvent>();
		private static readonly object m_FlushLock = new object();

		/// <summary>The database the log is written to; nothing is written while it is null.</summary>
		public static SqlConnectionString ConnectionString { get; set; }

		//-------------------------------------------------------------------------------------------------------------
		protected override void Append(LoggingEvent loggingEvent)
		{
			// The event is written later, on another thread: everything it refers to is captured now.
			loggingEvent.Fix = FixFlags.All;
			m_PendingEvents.Enqueue(loggingEvent);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the events kept so far to the database in one transaction. A failure is reported to log4net's
		/// internal log (not to the log itself) and those events are dropped.
		/// </summary>
		public static void FlushLog()
		{
			lock (m_FlushLock)
			{
				SqlConnectionString connectionString = ConnectionString;
				if (connectionString == null || m_PendingEvents.IsEmpty)
					return;

				List<LoggingEvent> events = new List<LoggingEvent>();
				LoggingEvent loggingEvent;
				while (m_PendingEvents.TryDequeue(out loggingEvent))
					events.Add(loggingEvent);

				try
				{
					using (SqlProcessor sp = new SqlProcessor(connectionString, true))
					{
						foreach (LoggingEvent e in events)
						{
							sp.ExecuteSqlCommand(
@"INSERT INTO _WebApp_Log(LogTime, [Level], Logger, [Message], [Exception])
VALUES (@logTime, @level, @logger, @message, @exception);",
								DbExtensions.MakeSqlParameter("@logTime", e.TimeStampUtc),
								DbExtensions.MakeSqlParameter("@level", e.Level?.Name),
								DbExtensions.MakeSqlParameter("@logger", e.LoggerName),
								DbExtensions.MakeSqlParameter("@message", e.RenderedMessage),
								DbExtensions.MakeSqlParameter("@exception", string.IsNullOrEmpty(e.GetExceptionString()) ? null : e.GetExceptionString()));
						}
						sp.Commit();
					}
				}
				catch (Exception ex)
				{
					LogLog.Error(typeof(DbLogAppender), "Unable to write " + events.Count + " log events to the database.", ex);
				}
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Runs FlushLog every interval, for ever.
		/// </summary>
		public static async Task LogFlushTask(TimeSpan interval)
		{
			while (true)
			{
				await Task.Delay(interval);
				FlushLog();
			}
		}
	}
}
