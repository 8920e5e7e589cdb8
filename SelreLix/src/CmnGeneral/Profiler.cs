using System;
using System.Diagnostics;

namespace CmnGeneral
{
	/// <summary>
	/// Measures the time of a using block and logs it at debug level when disposed.
	/// </summary>
	public class Profiler : IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Profiler));

		protected string m_Name;
		protected Stopwatch m_Watch;

		public Profiler(string name)
		{
			m_Name = name;
			m_Watch = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			if (m_Watch.IsRunning)
			{
				m_Watch.Stop();
				log.DebugFormat("{0}: {1:0.000} ms", m_Name, m_Watch.Elapsed.TotalMilliseconds);
			}
		}
	}
}
