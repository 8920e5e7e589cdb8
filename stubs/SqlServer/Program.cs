// Part of a stand-in for Microsoft SQL Server, used for tests and local runs only: the command line
// entry point. Usage: SqlServerStandIn <port> <sqlite-file>
using System;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
			{
				Console.Error.WriteLine("usage: SqlServerStandIn <port> <sqlite-file>");
				return 2;
			}
			SqlEngine engine = new SqlEngine(args[1]);
			using (TdsServer server = new TdsServer(engine, port))
			{
				server.Log = Console.Error;
				server.Start();
				Console.WriteLine("listening on 127.0.0.1:" + server.Port);
				Console.Out.Flush();
				ManualResetEventSlim stop = new ManualResetEventSlim(false);
				Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
				AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
				stop.Wait();
			}
			return 0;
		}
	}
}
