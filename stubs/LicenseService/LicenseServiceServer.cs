// A stand-in for the licence service, used for tests and local runs only. It ALWAYS REFUSES: it
// serves the SiteLicense action of RaldaVo.SiteLicensing.ISiteLicensingService (BasicHttpBinding,
// SOAP 1.1), the one action the relay calls, and grants no licence and registers no machine. The
// real service is not available here, and nothing this stand-in answers can be used to pass a
// licence check.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LicenseServiceStandIn
{
	/// <summary>
	/// Listens on 127.0.0.1:port and answers the SiteLicense action of ISiteLicensingService with a
	/// refusal, in the message format of RaldaVo.SiteLicensing: a failed ValidResponse of the
	/// request's code, echoing its time, for example "FTL&lt;time&gt;\tN\t005". The relay hands this
	/// back to the client as it came, so the client reads "refused" with a reason. The service has a
	/// quota of zero seats: FTL gets LICENSE_QUOTA_FULL (5), LUP MACHINE_ID_NOT_REGISTERED (2); any
	/// other request gets "INV", as the relay answers requests it does not understand.
	/// A refusal is an answer, not a SOAP fault: a fault would reach the relay as a failure to talk
	/// to the service. Faults are sent only for requests that are not the SiteLicense action.
	/// </summary>
	public sealed class LicenseServiceServer : IDisposable
	{
		/// <summary>Namespace of the contract and prefix of its SOAP actions.</summary>
		public const string ContractNamespace = "http://www.licensing-service.example/licensing/";

		private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private const char SEPARATOR = '\t';

		private readonly WebApplication m_App;

		private LicenseServiceServer(WebApplication app, int port)
		{
			m_App = app;
			Port = port;
		}

		/// <summary>The port listened on (the one picked when 0 was given).</summary>
		public int Port { get; }

		/// <summary>The endpoint address to give to the relay (any path on this port is served).</summary>
		public string Address {
			get {
				return "http://127.0.0.1:" + Port + "/SiteLicensingService";
			}
		}

		/// <summary>Starts listening on 127.0.0.1:port; 0 picks a free port.</summary>
		public static LicenseServiceServer Start(int port)
		{
			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
			// No console lifetime: started inside a test, the server must not take over the
			// process's Ctrl+C and SIGTERM. Program handles those itself.
			builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
			WebApplication app = builder.Build();
			app.Run(HandleAsync);
			app.Start();
			string bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
			return new LicenseServiceServer(app, new Uri(bound).Port);
		}

		public void Dispose()
		{
			m_App.StopAsync().GetAwaiter().GetResult();
			((IDisposable)m_App).Dispose();
		}

		private static async Task HandleAsync(HttpContext context)
		{
			if (!HttpMethods.IsPost(context.Request.Method)) {
				context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
				return;
			}
			string action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
			string operation = action.StartsWith(ContractNamespace, StringComparison.Ordinal) ? action.Substring(ContractNamespace.Length) : "";
			XElement call;
			try {
				string body;
				using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
					body = await reader.ReadToEndAsync();
				call = XDocument.Parse(body).Root.Element(XName.Get("Body", SoapNamespace)).Elements().First();
			} catch (Exception) {
				await WriteFaultAsync(context, "The request is not a SOAP 1.1 envelope with a body.");
				return;
			}
			if (call.Name != XName.Get(operation, ContractNamespace)) {
				await WriteFaultAsync(context, "Unknown action \"" + action + "\".");
				return;
			}
			if (operation != "SiteLicense") {
				await WriteFaultAsync(context, "Unknown action \"" + action + "\".");
				return;
			}
			byte[] command = Convert.FromBase64String((string)call.Element(XName.Get("CommandData", ContractNamespace)) ?? "");
			string answer = Refuse(Encoding.ASCII.GetString(command));
			await WriteResultAsync(context, operation, Convert.ToBase64String(Encoding.ASCII.GetBytes(answer)));
		}

		/// <summary>
		/// The refusal of one command text ("&lt;code&gt;&lt;SiteLicense&gt;\t&lt;TimeInSec&gt;..."), as the
		/// answer of the command's own code.
		/// </summary>
		private static string Refuse(string command)
		{
			string commandCode = command.Length < 3 ? command : command.Substring(0, 3);
			string[] fields = command.Substring(commandCode.Length).Split(SEPARATOR);
			string time = fields.Length > 1 ? fields[1] : "";
			switch (fields.Length > 1 ? commandCode : "") {
				case "FTL":
					return "FTL" + time + SEPARATOR + "N" + SEPARATOR + "005";	// LICENSE_QUOTA_FULL
				case "LUP":
					return "LUP" + time + SEPARATOR + "N" + SEPARATOR + "002";	// MACHINE_ID_NOT_REGISTERED
				default:
					// Not understood, or without SiteLicense and TimeInSec.
					return "INV";
			}
		}

		private static Task WriteResultAsync(HttpContext context, string operation, string result)
		{
			XNamespace c = ContractNamespace;
			var response = new XElement(c + (operation + "Response"),
				new XElement(c + (operation + "Result"), result));
			return WriteEnvelopeAsync(context, StatusCodes.Status200OK, response);
		}

		private static Task WriteFaultAsync(HttpContext context, string message)
		{
			XNamespace s = SoapNamespace;
			var fault = new XElement(s + "Fault",
				new XElement("faultcode", "s:Client"),
				new XElement("faultstring", message));
			return WriteEnvelopeAsync(context, StatusCodes.Status500InternalServerError, fault);
		}

		private static Task WriteEnvelopeAsync(HttpContext context, int status, XElement content)
		{
			XNamespace s = SoapNamespace;
			var envelope = new XElement(s + "Envelope",
				new XAttribute(XNamespace.Xmlns + "s", SoapNamespace),
				new XElement(s + "Body", content));
			context.Response.StatusCode = status;
			context.Response.ContentType = "text/xml; charset=utf-8";
			return context.Response.WriteAsync(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
		}
	}

	/// <summary>A host lifetime that waits for nothing and hooks no signal.</summary>
	internal sealed class NoLifetime : IHostLifetime
	{
		public Task WaitForStartAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}
	}
}
