using System;
using Newtonsoft.Json;

namespace PdbSyncInterface
{
	using PdbExternalLogin = PdbLoginCommon.PdbUserManagement.PdbExternalLogin;
	using PdbUserPermissionsInfo = PdbLoginCommon.PdbUserManagement.PdbUserPermissionsInfo;

	/// <summary>
	/// A user account as the sync service hands it out and takes it back. Each text field X has a
	/// twin XClearText; both are views of the same value, so code may read or write either name.
	/// The twins are not serialised a second time.
	/// </summary>
	public class PdbUserConfig
	{
		public string UserGUID { get; set; }
		public string UserName { get; set; }
		public string FullName { get; set; }
		public string Description { get; set; }
		public int? Privilege { get; set; }
		public int? bUserMustChange { get; set; }
		public int? bUserCannotChange { get; set; }
		public int? bAccountDisabled { get; set; }
		public string RegionGuid { get; set; }
		public DateTime? RegionDate { get; set; }
		public string PhoneNo { get; set; }
		public string Email { get; set; }
		public string CustomInfo1 { get; set; }
		public string CustomInfo2 { get; set; }
		public string CustomInfo3 { get; set; }
		public int? FeatureMask { get; set; }
		public int? LoggingLevel { get; set; }
		public string PermissionsInfoStr { get; set; }
		public DateTime? DateModified { get; set; }
		public DateTime? DateCreated { get; set; }
		public int? bIsDel { get; set; }
		public string DeleteInfo { get; set; }
		public string LastModBy { get; set; }
		public string CreatorGuid { get; set; }
		public int? StatFlg { get; set; }

		[JsonIgnore] public string UserNameClearText { get { return UserName; } set { UserName = value; } }
		[JsonIgnore] public string FullNameClearText { get { return FullName; } set { FullName = value; } }
		[JsonIgnore] public string DescriptionClearText { get { return Description; } set { Description = value; } }
		[JsonIgnore] public string PhoneNoClearText { get { return PhoneNo; } set { PhoneNo = value; } }
		[JsonIgnore] public string EmailClearText { get { return Email; } set { Email = value; } }
		[JsonIgnore] public string CustomInfo1ClearText { get { return CustomInfo1; } set { CustomInfo1 = value; } }
		[JsonIgnore] public string CustomInfo2ClearText { get { return CustomInfo2; } set { CustomInfo2 = value; } }
		[JsonIgnore] public string CustomInfo3ClearText { get { return CustomInfo3; } set { CustomInfo3 = value; } }
	}

	/// <summary>
	/// A user account with its external (single sign-on) logins. PermissionsInfo and
	/// RestrictToRegion are views of PermissionsInfoStr and FeatureMask.
	/// </summary>
	public class PdbUserConfig2 : PdbUserConfig
	{
		/// <summary>
		/// The FeatureMask bit of RestrictToRegion. The account feature flags take the bits in the
		/// order OnlyOwnJobs 1, HideAssetTree 2, HideAddressBook 4, RestrictJobProperties 8,
		/// RestrictToRegion 16, ViewerAccount 32, EnableCompliance 64.
		/// </summary>
		public const int FEATURE_RESTRICT_TO_REGION = 16;

		/// <summary>
		/// Null leaves the account's external logins unchanged when the config is saved.
		/// </summary>
		public PdbExternalLogin[] ExternalLogins { get; set; }

		public PdbUserConfig2()
		{ }

		/// <summary>
		/// Copies every field of a plain config. ExternalLogins stays null, so saving the copy leaves
		/// the account's external logins as they are.
		/// </summary>
		public PdbUserConfig2(PdbUserConfig cfg)
		{
			UserGUID = cfg.UserGUID;
			UserName = cfg.UserName;
			FullName = cfg.FullName;
			Description = cfg.Description;
			Privilege = cfg.Privilege;
			bUserMustChange = cfg.bUserMustChange;
			bUserCannotChange = cfg.bUserCannotChange;
			bAccountDisabled = cfg.bAccountDisabled;
			RegionGuid = cfg.RegionGuid;
			RegionDate = cfg.RegionDate;
			PhoneNo = cfg.PhoneNo;
			Email = cfg.Email;
			CustomInfo1 = cfg.CustomInfo1;
			CustomInfo2 = cfg.CustomInfo2;
			CustomInfo3 = cfg.CustomInfo3;
			FeatureMask = cfg.FeatureMask;
			LoggingLevel = cfg.LoggingLevel;
			PermissionsInfoStr = cfg.PermissionsInfoStr;
			DateModified = cfg.DateModified;
			DateCreated = cfg.DateCreated;
			bIsDel = cfg.bIsDel;
			DeleteInfo = cfg.DeleteInfo;
			LastModBy = cfg.LastModBy;
			CreatorGuid = cfg.CreatorGuid;
			StatFlg = cfg.StatFlg;
		}

		/// <summary>
		/// PermissionsInfoStr read and written as JSON. An empty string reads as null.
		/// </summary>
		[JsonIgnore]
		public PdbUserPermissionsInfo PermissionsInfo
		{
			get { return string.IsNullOrEmpty(PermissionsInfoStr) ? null : JsonConvert.DeserializeObject<PdbUserPermissionsInfo>(PermissionsInfoStr); }
			set { PermissionsInfoStr = value == null ? null : JsonConvert.SerializeObject(value); }
		}

		[JsonIgnore]
		public bool RestrictToRegion
		{
			get { return (FeatureMask.GetValueOrDefault() & FEATURE_RESTRICT_TO_REGION) != 0; }
			set { FeatureMask = value ? FeatureMask.GetValueOrDefault() | FEATURE_RESTRICT_TO_REGION : FeatureMask.GetValueOrDefault() & ~FEATURE_RESTRICT_TO_REGION; }
		}

		// The other feature flags, bound by the account dialog (UserAccountCtrl), in the bit order above.
		[JsonIgnore] public bool OnlyOwnJobs { get { return GetFeature(1); } set { SetFeature(1, value); } }
		[JsonIgnore] public bool HideAssetTree { get { return GetFeature(2); } set { SetFeature(2, value); } }
		[JsonIgnore] public bool HideAddressBook { get { return GetFeature(4); } set { SetFeature(4, value); } }
		[JsonIgnore] public bool RestrictJobProperties { get { return GetFeature(8); } set { SetFeature(8, value); } }
		[JsonIgnore] public bool ViewerAccount { get { return GetFeature(32); } set { SetFeature(32, value); } }
		[JsonIgnore] public bool EnableCompliance { get { return GetFeature(64); } set { SetFeature(64, value); } }

		private bool GetFeature(int bit)
		{
			return (FeatureMask.GetValueOrDefault() & bit) != 0;
		}

		private void SetFeature(int bit, bool value)
		{
			FeatureMask = value ? FeatureMask.GetValueOrDefault() | bit : FeatureMask.GetValueOrDefault() & ~bit;
		}
	}
}
