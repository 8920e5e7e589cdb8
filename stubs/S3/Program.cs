// A stand-in for Amazon S3, used for tests and local runs only; no credentials are checked.
// Usage: S3StandIn <port> <rootFolder>   (then set AWS_ENDPOINT_URL_S3=http://127.0.0.1:<port> for the client)
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace S3StandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: S3StandIn <port> <rootFolder>");
				return 2;
			}
			using (var server = S3Server.Start(port, args[1]))
			{
				Console.WriteLine("S3 stand-in listening on {0}, storing buckets under {1}", server.Url, args[1]);
				var stop = new ManualResetEventSlim();
				using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
				using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
				{
					stop.Wait();
				}
			}
			return 0;
		}
	}
}
