using System;

namespace PdbLoginCommon
{
	//=================================================================================================
	/// <summary>
	/// Database-wide account options, kept in global settings (PdbSettings.ReadAdminOptions and
	/// WriteAdminOptions name the rows).
	/// </summary>
	//=================================================================================================
	public class PdbAdminOptions
	{
		//=============================================================================================
		/// <summary>
		/// Password rules, stored as JSON in the global setting "Password Requirement" and checked
		/// by PdbUserManagement.GetPasswordDeficiency.
		/// </summary>
		//=============================================================================================
		public class PasswordRequirements
		{
			public bool RequireMinimumLength { get; set; }
			public int MinimumLength { get; set; }
			public bool Expire { get; set; }
			public int ExpirationDays { get; set; }
			public bool PreventReuse { get; set; }
			public int PreventReuseDays { get; set; }
			public bool RequireUpper { get; set; }
			public bool RequireLower { get; set; }
			public bool RequireNumeric { get; set; }
			public bool RequireSymbol { get; set; }

			public PasswordRequirements()
				: this(false)
			{
			}

			/// <summary>
			/// Strong passwords need at least 8 characters with upper case, lower case and a digit;
			/// otherwise nothing is required. The day counts get usable defaults either way.
			/// </summary>
			public PasswordRequirements(bool useStrongPasswords)
			{
				RequireMinimumLength = useStrongPasswords;
				MinimumLength = 8;
				RequireUpper = useStrongPasswords;
				RequireLower = useStrongPasswords;
				RequireNumeric = useStrongPasswords;
				RequireSymbol = false;
				Expire = false;
				ExpirationDays = 90;
				PreventReuse = false;
				PreventReuseDays = 365;
			}

			/// <summary>True when these rules are at least what the constructor calls strong.</summary>
			public bool IsStrongPasswordRequired()
			{
				return RequireMinimumLength && MinimumLength >= 8 && RequireUpper && RequireLower && RequireNumeric;
			}
		}

		public bool ManagerCanAdministerUserAccounts { get; set; }
		public bool WeakSecurityCompatible { get; set; }
		public bool UseStrongPasswords { get; set; }
		public PdbUserManagement.PDB_PRIVILEGE_LEVEL DefaultPrivilegeLevel { get; set; }
		public PasswordRequirements PasswordReq { get; set; }

		public PdbAdminOptions()
		{
			DefaultPrivilegeLevel = PdbUserManagement.PDB_PRIVILEGE_LEVEL.User;
		}
	}
}
