using System;
using System.IO;
using System.Linq;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Xunit;

using SelreLix.WebApp.API;
using SqlServerStandIn;

namespace SelreLix.Tests
{
	/// <summary>
	/// One master database on the SQL Server stand-in (in-process, on a free loopback port, over a
	/// temporary SQLite file), set up as the service's first run does, and the service itself on
	/// a free loopback port. PdbSyncRemote's settings are static, so every test that uses them
	/// runs in the "Service" collection, one at a time.
	/// </summary>
	public sealed class ServiceFixture : IDisposable
	{
		public const string AdminName = "admin";
		public const string AdminPassword = "Adm1n#Sync!Pass";

		private readonly string m_DatabaseFile;
		private readonly TdsServer m_SqlServer;
		private readonly LicenseServiceStandIn.LicenseServiceServer m_LicenseService;
		private readonly WebApplication m_App;

		public string ConnectionString { get; }
		public Uri ServiceUri { get; }
		public Uri LicenseServiceUri { get; }

		public ServiceFixture()
		{
			m_DatabaseFile = Path.Combine(Path.GetTempPath(), "selrelix-" + Guid.NewGuid().ToString("N") + ".db");
			m_SqlServer = new TdsServer(new SqlEngine(m_DatabaseFile), 0);
			m_SqlServer.Start();
			ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=PdbSync;User ID=sa;Password=standin;Encrypt=False", m_SqlServer.Port);

			m_LicenseService = LicenseServiceStandIn.LicenseServiceServer.Start(0);
			LicenseServiceUri = new Uri(m_LicenseService.Address);

			m_App = SelreLix.WebApp.Program.Build(new[]
			{
				"--ConnectionStrings:PdbSync=" + ConnectionString,
				"--SiteLicenseService:Address=" + m_LicenseService.Address,
				"--Urls=http://127.0.0.1:0",
			});
			SelreLix.WebApp.Program.SetupMaster(AdminName, AdminPassword);
			m_App.StartAsync().GetAwaiter().GetResult();
			ServiceUri = new Uri(m_App.Services.GetService(typeof(IServer)) is IServer server
				? server.Features.Get<IServerAddressesFeature>().Addresses.First() + "/"
				: throw new InvalidOperationException());
		}

		/// <summary>A client of the running service, logged in as the given account.</summary>
		public PdbSyncRemotableClient Login(string userName = AdminName, string password = AdminPassword)
		{
			PdbSyncRemotableClient client = new PdbSyncRemotableClient(ServiceUri);
			string master;
			var claims = client.GetLoginClaims(userName, password, out master);
			client.SetAuthorization(claims.SessionToken);
			return client;
		}

		public void Dispose()
		{
			m_App.StopAsync().GetAwaiter().GetResult();
			m_LicenseService.Dispose();
			m_SqlServer.Dispose();
			try { File.Delete(m_DatabaseFile); } catch (IOException) { }
		}
	}

	[CollectionDefinition("Service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
