using System;
using System.Data;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

using CmnDatabaseExt;
using static PdbLoginCommon.PdbUserManagement;

namespace SelreLix.WebApp
{
	/// <summary>
	/// Sign-in stand-in in its plainest form: the bearer key that GetLoginClaims issued names a
	/// logged-in account, and that account's claims become the request's User. A request without a
	/// valid key stays anonymous, and the service's privilege checks answer it with 401.
	/// </summary>
	public class BearerKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
	{
		public const string SchemeName = "PdbBearer";

		public BearerKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
			: base(options, logger, encoder)
		{
		}

		protected override Task<AuthenticateResult> HandleAuthenticateAsync()
		{
			string header = Request.Headers[HeaderNames.Authorization];
			if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
				return Task.FromResult(AuthenticateResult.NoResult());

			PdbClaims claims;
			using (SqlProcessor sp = new SqlProcessor(PdbSyncRemote.RemoteConnectionString, false, 120, IsolationLevel.ReadCommitted))
			{
				claims = GetClaimsForSessionToken(sp, header.Substring("Bearer ".Length).Trim());
			}
			if (claims == null)
				return Task.FromResult(AuthenticateResult.Fail("Invalid or expired key"));

			return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(claims.ToClaimsPrincipal(SchemeName), SchemeName)));
		}
	}
}
