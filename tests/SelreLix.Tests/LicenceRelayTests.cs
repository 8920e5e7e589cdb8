using System.Data;
using System.Security;
using System.Text;
using System.Threading;
using Xunit;

using CmnDatabaseExt;
using PdbLoginCommon;

namespace SelreLix.Tests
{
	/// <summary>
	/// The site-licence relay, called as the controller calls it. The licence service's stand-in
	/// refuses everything, so a forwarded request comes back refused.
	/// </summary>
	[Collection("Service")]
	public class LicenceRelayTests
	{
		private const string StoredLicense = "SITE-0001";
		private readonly ServiceFixture m_Service;

		public LicenceRelayTests(ServiceFixture service)
		{
			m_Service = service;
			using (SqlProcessor sp = new SqlProcessor(service.ConnectionString, true, 30, IsolationLevel.Serializable))
			{
				PdbSettings.SetLocalSetting(sp, "SiteLicense", StoredLicense);
				sp.Commit();
			}
		}

		private string Relay(string request)
		{
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				string master;
				sync.GetLoginClaims(ServiceFixture.AdminName, ServiceFixture.AdminPassword, out master).ActivateClaims();
				return Encoding.ASCII.GetString(sync.HandleSiteLicenseRequestAsync(Encoding.ASCII.GetBytes(request)).Result);
			}
		}

		[Fact]
		public void AddressRequestThroughTheClientAnswersTheConfiguredService()
		{
			byte[] answer = m_Service.Login().HandleSiteLicenseRequestAsync(Encoding.ASCII.GetBytes("LSA" + StoredLicense + "\t42")).Result;
			Assert.Equal("LSA42\tO\t000\t127.0.0.1\t" + m_Service.LicenseServiceUri.Port, Encoding.ASCII.GetString(answer));
		}

		[Fact]
		public void LicenceRequestsAreCheckedThenForwarded()
		{
			// Another site's licence is refused here; the stored one reaches the licence service,
			// whose refusal (quota full) comes back as it was sent.
			Assert.Equal("FTL7\tN\t003", Relay("FTLSITE-9999\t7\tMACH\tuser\tAnn\t555\tann@x\t"));
			Assert.Equal("FTL7\tN\t005", Relay("FTL" + StoredLicense + "\t7\tMACH\tuser\tAnn\t555\tann@x\t"));
		}

		[Fact]
		public void UnknownRequestAnswersInvalid()
		{
			Assert.StartsWith("INV", Relay("GSL" + StoredLicense + "\t7"));
		}

		[Fact]
		public void CallerWithoutViewRightsIsRefused()
		{
			Thread.CurrentPrincipal = null;
			using (PdbSyncRemote sync = new PdbSyncRemote(() => "127.0.0.1"))
			{
				// The check throws before any task is made, so nothing reaches the handler.
				Assert.IsType<SecurityException>(Record.Exception(() => { sync.HandleSiteLicenseRequestAsync(Encoding.ASCII.GetBytes("LSA" + StoredLicense + "\t42")); }));
			}
		}
	}
}
