// Part of a stand-in for Microsoft SQL Server, used for tests and local runs only: the TCP listener
// that accepts SqlClient connections and runs each one (TDS 7.4) on its own thread.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>Listens on 127.0.0.1:port and speaks TDS 7.4 to each client, with one engine session per connection.</summary>
	public sealed class TdsServer : IDisposable
	{
		private readonly IEngine m_Engine;
		private readonly TcpListener m_Listener;
		private readonly ConcurrentDictionary<TdsConnection, bool> m_Connections = new ConcurrentDictionary<TdsConnection, bool>();
		private Thread m_AcceptThread;
		private volatile bool m_Stopped;
		private int m_NextSpid = 51;

		public TdsServer(IEngine engine, int port)
		{
			m_Engine = engine ?? throw new ArgumentNullException(nameof(engine));
			m_Listener = new TcpListener(IPAddress.Loopback, port);
			m_Listener.Start();
			Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
		}

		/// <summary>The port listened on (the one picked when 0 was given).</summary>
		public int Port { get; }

		/// <summary>When set, protocol problems and unexpected exceptions of connections are written here.</summary>
		public System.IO.TextWriter Log { get; set; }

		public void Start()
		{
			if (m_AcceptThread != null)
				return;
			m_AcceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TdsServer accept " + Port };
			m_AcceptThread.Start();
		}

		private void AcceptLoop()
		{
			while (!m_Stopped)
			{
				TcpClient client;
				try
				{
					client = m_Listener.AcceptTcpClient();
				}
				catch (Exception) when (m_Stopped)
				{
					return;
				}
				catch (SocketException)
				{
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				int spid = Interlocked.Increment(ref m_NextSpid);
				TdsConnection connection = new TdsConnection(this, m_Engine, client, (ushort)(spid & 0x7FFF));
				m_Connections[connection] = true;
				Thread thread = new Thread(() =>
				{
					try
					{
						connection.Run();
					}
					finally
					{
						m_Connections.TryRemove(connection, out _);
						connection.Dispose();
					}
				}) { IsBackground = true, Name = "TdsServer connection " + spid };
				thread.Start();
			}
		}

		internal void WriteLog(string message)
		{
			System.IO.TextWriter log = Log;
			if (log == null)
				return;
			lock (log)
				log.WriteLine(message);
		}

		public void Dispose()
		{
			if (m_Stopped)
				return;
			m_Stopped = true;
			try
			{
				m_Listener.Stop();
			}
			catch (Exception)
			{
			}
			foreach (TdsConnection connection in m_Connections.Keys)
				connection.Dispose();
			m_AcceptThread?.Join(2000);
		}
	}
}
