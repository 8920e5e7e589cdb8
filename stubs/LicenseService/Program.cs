// A stand-in for the licence service that ALWAYS REFUSES, for tests and local runs only (see
// LicenseServiceServer). Usage: LicenseServiceStandIn <port>
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LicenseServiceStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 1 || !int.TryParse(args[0], out port)) {
				Console.Error.WriteLine("Usage: LicenseServiceStandIn <port>");
				return 2;
			}
			using (var stopped = new ManualResetEventSlim())
			using (LicenseServiceServer server = LicenseServiceServer.Start(port)) {
				Action<PosixSignalContext> stop = signal => { signal.Cancel = true; stopped.Set(); };
				using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
				using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop)) {
					Console.WriteLine("Licence service stand-in (refuses every request) at " + server.Address);
					stopped.Wait();
				}
			}
			return 0;
		}
	}
}
