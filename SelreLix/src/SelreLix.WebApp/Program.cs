using System;
using System.Data;
using System.IO;
using System.Reflection;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using CmnDatabaseExt;
using CmnWebAPI;
using PdbDataModel;

namespace SelreLix.WebApp
{
	/// <summary>
	/// The start of the sync service. It reads appsettings.json (the database connection, the site
	/// licence service address and the URL), points PdbSyncRemote at them and hosts
	/// PdbSyncController on Kestrel.
	///
	///   SelreLix.WebApp                              runs the service
	///   SelreLix.WebApp --setup-master NAME PASSWORD  sets a new, empty database up as a master
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()),
				new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));

			WebApplication app = Build(args);
			if (args.Length == 3 && args[0] == "--setup-master")
			{
				try
				{
					SetupMaster(args[1], args[2]);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.Message);
					return 1;
				}
				Console.WriteLine("The database is set up as a master.");
				return 0;
			}
			app.Run();
			return 0;
		}

		/// <summary>
		/// Configures PdbSyncRemote from the settings and builds the web application.
		/// </summary>
		public static WebApplication Build(string[] args)
		{
			WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
			IConfiguration cfg = builder.Configuration;

			PdbSyncRemote.SetDatabase(cfg["Description"] ?? "SelreLix", cfg.GetConnectionString("PdbSync"));
			PdbSyncRemote.SetSiteLicenseServiceAddress(cfg["SiteLicenseService:Address"]);

			builder.Services.AddControllers(options =>
			{
				// BSON is the client's only format and it sends no Accept header, so BSON comes first.
				options.InputFormatters.Insert(0, new BsonInputFormatter());
				options.OutputFormatters.Insert(0, new BsonOutputFormatter());
			})
			.ConfigureApiBehaviorOptions(options =>
			{
				// The controller reports its own errors in _Error; 401 carries no body.
				options.SuppressModelStateInvalidFilter = true;
				options.SuppressMapClientErrors = true;
			})
			.ConfigureApplicationPartManager(parts =>
			{
				// Only this program's PdbSyncController serves requests, not its base class.
				parts.ApplicationParts.Clear();
				parts.ApplicationParts.Add(new AssemblyPart(typeof(Program).Assembly));
			});
			builder.Services.AddAuthentication(BearerKeyAuthenticationHandler.SchemeName)
				.AddScheme<AuthenticationSchemeOptions, BearerKeyAuthenticationHandler>(BearerKeyAuthenticationHandler.SchemeName, null);

			WebApplication app = builder.Build();
			app.UseAuthentication();
			app.MapControllers();
			return app;
		}

		/// <summary>
		/// Sets a new database up as a master through the service's own calls.
		/// </summary>
		public static void SetupMaster(string adminName, string adminPassword)
		{
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				using (SqlProcessor sp = new SqlProcessor(PdbSyncRemote.RemoteConnectionString, true, 120, IsolationLevel.Serializable))
				{
					PdbDataContext.PerformDatabaseUpgrade(sp, PdbSchema.GetSchemaObject(ConstDef.Num.PDB_MAX_SYNCH_SCHEMA));
					sp.Commit();
				}
				sync.SetDefaultSettings();
				sync.ConfigureAsMaster(adminName, adminPassword);
			}
		}
	}
}
