using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using CmnDatabaseExt;
using PdbDataModel.Entities;

namespace PdbLoginCommon
{
	//=================================================================================================
	/// <summary>
	/// Accounts, privileges and the active identity. The identity a call runs as is a PdbClaims
	/// object (see PdbClaims.cs); RequirePrivilege checks it and throws SecurityException.
	///
	/// Passwords are stored only as salted PBKDF2 hashes (PdbUserAccount.SetLocalAccountPassword /
	/// CheckPassword); the look-ups here never see a stored password.
	/// </summary>
	//=================================================================================================
	public partial class PdbUserManagement
	{
		/// <summary>
		/// Ordered: a level passes every check at or below it. Technician..FormDesigner are the
		/// values stored in PdbUserAccount.Privilege and also the indexes of the account dialog's
		/// combo box, so they run 0..5. Master (any identity the database knows) and Pdb_View (a
		/// viewer account) are below them; NONE is below everything, so ~NONE is above everything.
		/// </summary>
		public enum PDB_PRIVILEGE_LEVEL
		{
			NONE = int.MinValue,
			Master = -2,
			Pdb_View = -1,
			Technician = 0,
			User = 1,
			PowerUser = 2,
			Manager = 3,
			Administrator = 4,
			FormDesigner = 5,
		}

		//=============================================================================================
		/// <summary>What an account may see, kept as JSON in PdbUserAccount.PermissionsInfoStr.</summary>
		//=============================================================================================
		public class PdbUserPermissionsInfo
		{
			public bool RestrictDatabaseRetrieval { get; set; }
			public List<string> AllowedRetrievalRegions { get; set; }

			public PdbUserPermissionsInfo()
			{
				AllowedRetrievalRegions = new List<string>();
			}
		}

		//=============================================================================================
		/// <summary>An external (single sign-on) identity linked to an account.</summary>
		//=============================================================================================
		public class PdbExternalLogin
		{
			public string Authority { get; set; }
			public string Subject { get; set; }
			public string DisplayName { get; set; }
		}

		/// <summary>
		/// Throws SecurityException unless an identity is active with at least this level.
		/// </summary>
		public static void RequirePrivilege(PDB_PRIVILEGE_LEVEL level)
		{
			PdbClaims claims = PdbClaims.FindActiveClaims();
			if (claims == null)
				throw new SecurityException("Not logged in!");
			if (claims.PrivilegeLevel < level)
				throw new SecurityException(String.Format("User \"{0}\" lacks the {1} privilege!", claims.UserName, level));
		}

		/// <summary>
		/// The claims of an account: its GUID, name, privilege, feature mask, logging level and
		/// security stamp, with a new session token. Throws SecurityException for no account.
		/// </summary>
		public static PdbClaims GetAccountClaims(PdbUserAccount acct)
		{
			if (acct == null)
				throw new SecurityException("Unknown user account!");

			PdbClaims claims = new PdbClaims()
			{
				UserGUID = acct.UserGUID,
				UserName = acct.UserNameClearText,
				PrivilegeLevel = acct.Privilege.HasValue ? (PDB_PRIVILEGE_LEVEL)acct.Privilege.Value : PDB_PRIVILEGE_LEVEL.NONE,
				FeatureMask = acct.FeatureMask ?? 0,
				UserLoggingLevel = acct.LoggingLevel ?? 0,
				SecurityStamp = acct.SecurityStamp,
			};
			claims.IssueSessionToken();
			return claims;
		}

		/// <summary>
		/// Claims for a password login, or null when the account is deleted or disabled, or its
		/// password has expired under the options' password requirements.
		/// </summary>
		public static PdbClaims GetAccountClaimsForPasswordLogin(PdbAdminOptions options, PdbUserAccount acct)
		{
			if ((acct.bIsDel ?? 0) != 0 || (acct.bAccountDisabled ?? 0) != 0)
				return null;

			PdbAdminOptions.PasswordRequirements req = options.PasswordReq;
			if (req != null && req.Expire && acct.PasswordTime.HasValue
				&& acct.PasswordTime.Value.AddDays(req.ExpirationDays) < DateTime.UtcNow)
				return null;

			return GetAccountClaims(acct);
		}

		/// <summary>Makes the account's claims the active identity of this call.</summary>
		public static void ActivateIdentity(PdbUserAccount acct)
		{
			GetAccountClaims(acct).ActivateClaims();
		}

		/// <summary>
		/// The account with this name and password, or null. Names compare ignoring case, as with
		/// SQL Server's default collation; deleted accounts never log in.
		/// </summary>
		public static PdbUserAccount LookupAccountBySecureCredentials(SqlProcessor sp, string userName, string password)
		{
			PdbUserAccount acct = LookupAccountByUsername(sp, userName);
			return acct != null && acct.CheckPassword(password) ? acct : null;
		}

		/// <summary>The account (not deleted) with this name, ignoring case, or null.</summary>
		public static PdbUserAccount LookupAccountByUsername(SqlProcessor sp, string userName)
		{
			return sp.SqlQueryEx<PdbUserAccount>("SELECT {ALL} FROM {TABLE} WHERE bIsDel IS NULL OR bIsDel = 0;")
				.Where(a => String.Equals(a.UserNameClearText, userName, StringComparison.OrdinalIgnoreCase))
				.SingleOrDefault();
		}

		/// <summary>The account with this GUID, or null; a deleted one only if asked for.</summary>
		public static PdbUserAccount LookupAccountByGuid(SqlProcessor sp, string userGUID, bool bIncludeDeleted)
		{
			PdbUserAccount acct = sp.SqlQueryEx<PdbUserAccount>(
				"SELECT {ALL} FROM {TABLE} WHERE UserGUID = @guid;",
				DbExtensions.MakeSqlParameter("@guid", userGUID)
				).SingleOrDefault();
			return acct != null && (bIncludeDeleted || (acct.bIsDel ?? 0) == 0) ? acct : null;
		}

		/// <summary>
		/// The claims a bearer token stands for, or null when the token is forged or expired, or its
		/// account has since been deleted, disabled or given a new security stamp (new password).
		/// This is how a web request's key becomes its claims.
		/// </summary>
		public static PdbClaims GetClaimsForSessionToken(SqlProcessor sp, string token)
		{
			PdbClaims claims = PdbClaims.FromSessionToken(token);
			if (claims == null)
				return null;
			PdbUserAccount acct = LookupAccountByGuid(sp, claims.UserGUID, false);
			if (acct == null || (acct.bAccountDisabled ?? 0) != 0 || acct.SecurityStamp != claims.SecurityStamp)
				return null;
			return claims;
		}

		/// <summary>
		/// Null when the password meets the requirements, else why not. Without stored requirements
		/// the strong or weak defaults apply. A password may not contain the user name or full name
		/// (3 characters or more), and with PreventReuse may not be the account's current one.
		/// </summary>
		public static string GetPasswordDeficiency(PdbAdminOptions options, string password, string userName, string fullName, PdbUserAccount account)
		{
			PdbAdminOptions.PasswordRequirements req = options.PasswordReq ?? new PdbAdminOptions.PasswordRequirements(options.UseStrongPasswords);

			if (String.IsNullOrEmpty(password))
				return "A password is required.";
			if (req.RequireMinimumLength && password.Length < req.MinimumLength)
				return String.Format("The password must have at least {0} characters.", req.MinimumLength);
			if (req.RequireUpper && !password.Any(Char.IsUpper))
				return "The password must contain an upper-case letter.";
			if (req.RequireLower && !password.Any(Char.IsLower))
				return "The password must contain a lower-case letter.";
			if (req.RequireNumeric && !password.Any(Char.IsDigit))
				return "The password must contain a digit.";
			if (req.RequireSymbol && password.All(Char.IsLetterOrDigit))
				return "The password must contain a symbol.";
			foreach (string name in new string[] { userName, fullName })
			{
				if (name != null && name.Length >= 3 && password.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
					return "The password may not contain the user name or full name.";
			}
			if (req.PreventReuse && account != null && account.CheckPassword(password))
				return "The password may not be reused.";
			return null;
		}
	}
}
