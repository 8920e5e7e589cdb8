/*
 * Holds the external-login options of a database: two switches, the single-sign-on providers with
 * their protocol settings, and the rules that turn an external login's claims into the fields,
 * privilege level and feature conditions of an account. PdbLoginSettings owns the provider array
 * and one PdbUserClaimMapping. That mapping is built from small nested mapping objects, each
 * picking a kind of mapping and possibly naming a claim type and a claim value. After
 * PdbUserClaimMapping.PopulateMembers runs, every mapping member and each of the six privilege
 * conditions is non-null, so readers need not check them.
 */
using System;

namespace PdbLoginCommon
{
	//=================================================================================================
	/// <summary>
	/// External-login options, stored as JSON in the local setting "Login Settings".
	/// </summary>
	//=================================================================================================
	public class PdbLoginSettings
	{
		public bool AutoCreateAccounts { get; set; }
		public bool DisablePasswordLoginIfLinked { get; set; }
		public PdbExternalLoginProvider[] LoginProviders { get; set; }
		public PdbUserClaimMapping UserClaimMapping { get; set; }
	}

	//=================================================================================================
	/// <summary>
	/// One single-sign-on provider, named uniquely within PdbLoginSettings.LoginProviders.
	/// </summary>
	//=================================================================================================
	public class PdbExternalLoginProvider
	{
		/// <summary>
		/// Members take 0, 1 and 2 in declaration order, so a provider whose Protocol is never set,
		/// or is absent from its JSON, reads as WS_FEDERATION.
		/// </summary>
		public enum ProviderProtocol
		{
			WS_FEDERATION,
			SAML,
			OPENID_CONNECT,
		}

		public string Name { get; set; }
		public ProviderProtocol Protocol { get; set; }

		// Protocol settings, edited by the provider dialogs: WS-Federation uses Realm and
		// MetadataURL, SAML SpEntityID, IdpEntityID and MetadataURL, OpenID Connect ClientID,
		// ClientSecret and MetadataURL.
		public string MetadataURL { get; set; }
		public string Realm { get; set; }
		public string SpEntityID { get; set; }
		public string IdpEntityID { get; set; }
		public string ClientID { get; set; }
		public string ClientSecret { get; set; }
	}

	//=================================================================================================
	/// <summary>
	/// How the claims of an external login become the fields of an automatically created account.
	/// PopulateMembers fills every member that is still null with its default.
	/// </summary>
	//=================================================================================================
	public class PdbUserClaimMapping
	{
		/// <summary>
		/// RandomID is 0, the default, so a UserNameMapping created without a MapType uses a random
		/// ID.
		/// </summary>
		public enum UserNameType
		{
			RandomID,
			BasedOnClaim,
		}

		/// <summary>
		/// DefaultValue is 0, so a new ValueMapping, such as those PopulateMembers adds, uses the
		/// default value and has a null ClaimType.
		/// </summary>
		public enum ValueType
		{
			DefaultValue,
			DefaultClaim,
			SetClaim,
		}

		/// <summary>
		/// DefaultOff is 0, which is how each ConditionMapping that PopulateMembers creates with no
		/// settings comes out off.
		/// </summary>
		public enum ConditionType
		{
			DefaultOff,
			DefaultOn,
			DefaultClaimPresent,
			DefaultClaimContains,
			SetClaimPresent,
			SetClaimContains,
		}

		public class UserNameMapping
		{
			public UserNameType MapType { get; set; }
			public string ClaimType { get; set; }
		}

		public class ValueMapping
		{
			public ValueType MapType { get; set; }
			public string ClaimType { get; set; }
			public string ClaimValue { get; set; }
		}

		public class ConditionMapping
		{
			public ConditionType MapType { get; set; }
			public string ClaimType { get; set; }
			public string ClaimValue { get; set; }
		}

		public class PrivilegeLevelMapping
		{
			public ConditionMapping AdministratorCondition { get; set; }
			public ConditionMapping FormsDesignerCondition { get; set; }
			public ConditionMapping ManagerCondition { get; set; }
			public ConditionMapping PowerUserCondition { get; set; }
			public ConditionMapping UserCondition { get; set; }
			public ConditionMapping TechnicianCondition { get; set; }
		}

		public UserNameMapping UserName { get; set; }
		public PrivilegeLevelMapping PrivilegeLevel { get; set; }
		public ValueMapping Region { get; set; }
		public ValueMapping DatabaseRetrieval { get; set; }
		public ValueMapping FullName { get; set; }
		public ValueMapping Description { get; set; }
		public ValueMapping PhoneNumber { get; set; }
		public ValueMapping Email { get; set; }
		public ValueMapping Custom1 { get; set; }
		public ValueMapping Custom2 { get; set; }
		public ValueMapping Custom3 { get; set; }
		public ConditionMapping OnlyOwnJobs { get; set; }
		public ConditionMapping HideAssetTree { get; set; }
		public ConditionMapping HideAddressBook { get; set; }
		public ConditionMapping RestrictJobProperties { get; set; }
		public ConditionMapping RestrictToRegion { get; set; }
		public ConditionMapping ViewerAccount { get; set; }
		public ConditionMapping EnableCompliance { get; set; }

		/// <summary>
		/// Defaults: a random user name; the cross-regional region and all retrieval regions; empty
		/// values; every condition off. Members already set are kept.
		/// </summary>
		public void PopulateMembers()
		{
			// Only a null UserName is replaced; an existing one is kept as read, even if its
			// ClaimType is null.
			if (UserName == null) UserName = new UserNameMapping { MapType = UserNameType.RandomID };
			// PrivilegeLevel is made first so the six lines below can dereference it. Each
			// condition is then filled on its own, so a stored mapping with only
			// AdministratorCondition keeps that one and gets new DefaultOff objects for the other
			// five.
			if (PrivilegeLevel == null) PrivilegeLevel = new PrivilegeLevelMapping();
			PrivilegeLevel.AdministratorCondition = PrivilegeLevel.AdministratorCondition ?? new ConditionMapping();
			PrivilegeLevel.FormsDesignerCondition = PrivilegeLevel.FormsDesignerCondition ?? new ConditionMapping();
			PrivilegeLevel.ManagerCondition = PrivilegeLevel.ManagerCondition ?? new ConditionMapping();
			PrivilegeLevel.PowerUserCondition = PrivilegeLevel.PowerUserCondition ?? new ConditionMapping();
			PrivilegeLevel.UserCondition = PrivilegeLevel.UserCondition ?? new ConditionMapping();
			PrivilegeLevel.TechnicianCondition = PrivilegeLevel.TechnicianCondition ?? new ConditionMapping();
			// Only the Region default carries a ClaimValue, given with MapType left at
			// DefaultValue. An existing Region is kept whole, even with a null ClaimValue.
			Region = Region ?? new ValueMapping { ClaimValue = "REGION_CRS_____" };
			// DatabaseRetrieval gets a non-null, empty ClaimValue rather than the null ClaimValue
			// the other new value mappings keep.
			DatabaseRetrieval = DatabaseRetrieval ?? new ValueMapping { ClaimValue = "" };
			FullName = FullName ?? new ValueMapping();
			Description = Description ?? new ValueMapping();
			PhoneNumber = PhoneNumber ?? new ValueMapping();
			Email = Email ?? new ValueMapping();
			Custom1 = Custom1 ?? new ValueMapping();
			Custom2 = Custom2 ?? new ValueMapping();
			Custom3 = Custom3 ?? new ValueMapping();
			// The seven feature conditions default the same way as the privilege conditions: only
			// null members are replaced, each with a new DefaultOff ConditionMapping.
			OnlyOwnJobs = OnlyOwnJobs ?? new ConditionMapping();
			HideAssetTree = HideAssetTree ?? new ConditionMapping();
			HideAddressBook = HideAddressBook ?? new ConditionMapping();
			RestrictJobProperties = RestrictJobProperties ?? new ConditionMapping();
			RestrictToRegion = RestrictToRegion ?? new ConditionMapping();
			ViewerAccount = ViewerAccount ?? new ConditionMapping();
			EnableCompliance = EnableCompliance ?? new ConditionMapping();
		}
	}
}
