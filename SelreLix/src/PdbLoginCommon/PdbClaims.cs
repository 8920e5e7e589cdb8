using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PdbLoginCommon
{
	public partial class PdbUserManagement
	{
		//=============================================================================================
		/// <summary>
		/// The identity a call runs as.
		///
		/// The active identity is Thread.CurrentPrincipal, which .NET keeps per async flow (it
		/// follows awaits and Task.Run, and each web request starts with its own). So there are two
		/// ways to run as someone:
		///  * a direct caller calls ActivateClaims(), which makes these claims the current principal
		///    (PdbSyncDirect does so from its ActiveClaims in SetSecurityPrincipal);
		///  * the web app sets the request's User as the current principal (PdbSyncControllerBase's
		///    PreMethodHandler). Its authentication handler builds that User from the bearer key:
		///      PdbClaims c = PdbUserManagement.GetClaimsForSessionToken(sp, key);   // null: reject
		///      principal = c.ToClaimsPrincipal(schemeName);
		/// The static members (IsAuthenticated, ActiveUserGUID, ...) read the current principal.
		///
		/// GetAccountClaims issues SessionToken, the key a client sends as "Authorization: Bearer":
		/// the claims as JSON and an HMAC-SHA256 of them under a key of this process, so it is
		/// valid until SessionExpires or until the service restarts.
		/// </summary>
		//=============================================================================================
		public class PdbClaims
		{
			public const string PrivilegeClaimType = "pdb:privilege";
			public const string FeatureMaskClaimType = "pdb:featuremask";
			public const string LoggingLevelClaimType = "pdb:logginglevel";
			public const string SecurityStampClaimType = "pdb:securitystamp";
			public const string SessionTokenClaimType = "pdb:session";
			public const string SessionExpiresClaimType = "pdb:expires";
			public const string DefaultAuthenticationType = "PdbSession";

			public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

			private static readonly byte[] s_SessionKey = RandomNumberGenerator.GetBytes(32);

			public string UserGUID { get; set; }
			public string UserName { get; set; }
			public PDB_PRIVILEGE_LEVEL PrivilegeLevel { get; set; }
			public int FeatureMask { get; set; }
			public int UserLoggingLevel { get; set; }
			public string PasswordHash { get; set; }
			public string SignatureKey { get; set; }
			/// <summary>The account's security stamp when the claims were issued.</summary>
			public string SecurityStamp { get; set; }
			/// <summary>The bearer key for these claims (null for claims made by hand).</summary>
			public string SessionToken { get; set; }
			public DateTime SessionExpires { get; set; }

			[JsonIgnore]
			public bool HasValidSession
			{
				get { return !String.IsNullOrEmpty(SessionToken) && SessionExpires > DateTime.UtcNow; }
			}

			/// <summary>
			/// The claims are checked where they are used (the service rejects an invalid key), so a
			/// client only has its own copy to offer; HasValidSession tells whether it has expired.
			/// </summary>
			public Task<PdbClaims> ValidateSessionInfoAsync()
			{
				return Task.FromResult(this);
			}

			/// <summary>Makes these claims the identity of the current call (and what it awaits or starts).</summary>
			public void ActivateClaims()
			{
				Thread.CurrentPrincipal = ToClaimsPrincipal(DefaultAuthenticationType);
			}

			public ClaimsPrincipal ToClaimsPrincipal(string authenticationType)
			{
				List<Claim> list = new List<Claim>()
				{
					new Claim(ClaimTypes.NameIdentifier, UserGUID ?? ""),
					new Claim(ClaimTypes.Name, UserName ?? ""),
					new Claim(PrivilegeClaimType, ((int)PrivilegeLevel).ToString()),
					new Claim(FeatureMaskClaimType, FeatureMask.ToString()),
					new Claim(LoggingLevelClaimType, UserLoggingLevel.ToString()),
				};
				if (SecurityStamp != null) list.Add(new Claim(SecurityStampClaimType, SecurityStamp));
				if (SessionToken != null) list.Add(new Claim(SessionTokenClaimType, SessionToken));
				list.Add(new Claim(SessionExpiresClaimType, SessionExpires.Ticks.ToString()));
				return new ClaimsPrincipal(new ClaimsIdentity(list, authenticationType));
			}

			/// <summary>
			/// The claims held by an authenticated identity of the principal that carries a privilege
			/// claim, or null.
			/// </summary>
			public static PdbClaims FromPrincipal(System.Security.Principal.IPrincipal principal)
			{
				ClaimsPrincipal cp = principal as ClaimsPrincipal;
				ClaimsIdentity id = cp == null ? null : cp.Identities.FirstOrDefault(i => i.IsAuthenticated && i.HasClaim(c => c.Type == PrivilegeClaimType));
				if (id == null)
					return null;

				Func<string, string> value = type => id.FindFirst(type)?.Value;
				return new PdbClaims()
				{
					UserGUID = NullIfEmpty(value(ClaimTypes.NameIdentifier)),
					UserName = NullIfEmpty(value(ClaimTypes.Name)),
					PrivilegeLevel = (PDB_PRIVILEGE_LEVEL)int.Parse(value(PrivilegeClaimType)),
					FeatureMask = int.Parse(value(FeatureMaskClaimType) ?? "0"),
					UserLoggingLevel = int.Parse(value(LoggingLevelClaimType) ?? "0"),
					SecurityStamp = value(SecurityStampClaimType),
					SessionToken = value(SessionTokenClaimType),
					SessionExpires = new DateTime(long.Parse(value(SessionExpiresClaimType) ?? "0"), DateTimeKind.Utc),
				};
			}

			/// <summary>The claims a token was issued for, or null if it is forged or expired.</summary>
			public static PdbClaims FromSessionToken(string token)
			{
				string[] parts = (token ?? "").Split('.');
				if (parts.Length != 2)
					return null;
				byte[] payload, signature;
				try
				{
					payload = Convert.FromBase64String(parts[0]);
					signature = Convert.FromBase64String(parts[1]);
				}
				catch (FormatException)
				{
					return null;
				}
				if (!CryptographicOperations.FixedTimeEquals(signature, HMACSHA256.HashData(s_SessionKey, payload)))
					return null;

				PdbClaims claims = JsonConvert.DeserializeObject<PdbClaims>(Encoding.UTF8.GetString(payload));
				if (claims.SessionExpires <= DateTime.UtcNow)
					return null;
				claims.SessionToken = token;
				return claims;
			}

			/// <summary>Gives these claims a new session token that expires after SessionLifetime.</summary>
			internal void IssueSessionToken()
			{
				SessionExpires = DateTime.UtcNow.Add(SessionLifetime);
				PdbClaims signed = Clone();
				signed.SessionToken = null;
				signed.SignatureKey = null;
				signed.PasswordHash = null;
				byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(signed));
				SessionToken = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(HMACSHA256.HashData(s_SessionKey, payload));
			}

			public PdbClaims Clone()
			{
				return (PdbClaims)MemberwiseClone();
			}

			/// <summary>The active claims, or null when no identity is active.</summary>
			public static PdbClaims FindActiveClaims()
			{
				return FromPrincipal(Thread.CurrentPrincipal);
			}

			/// <summary>A copy of the active claims; SecurityException when no identity is active.</summary>
			public static PdbClaims GetActiveClaims()
			{
				PdbClaims claims = FindActiveClaims();
				if (claims == null)
					throw new SecurityException("Not logged in!");
				return claims;
			}

			public static bool IsAuthenticated
			{
				get { return FindActiveClaims() != null; }
			}

			public static string ActiveUserName
			{
				get { return FindActiveClaims()?.UserName; }
			}

			public static string ActiveUserGUID
			{
				get { return FindActiveClaims()?.UserGUID; }
			}

			public static PDB_PRIVILEGE_LEVEL ActivePrivilegeLevel
			{
				get { return FindActiveClaims()?.PrivilegeLevel ?? PDB_PRIVILEGE_LEVEL.NONE; }
			}

			private static string NullIfEmpty(string s)
			{
				return String.IsNullOrEmpty(s) ? null : s;
			}
		}
	}
}
