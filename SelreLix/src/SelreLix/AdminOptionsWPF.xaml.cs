/*
 * Shows an administration dialog that reads global and local configuration values from the
 * database, presents them in controls, and writes them all back in one transaction when OK is
 * pressed. Window_Loaded reads the settings and the available regions, then builds two editable
 * lists: region filter rows and login providers. Each list ends with a placeholder row that
 * carries only the "new" button. The other handlers edit those lists in place or open child editor
 * windows. The filter criteria, password requirements and login settings objects created at load
 * are kept in fields, changed by those editors, and finally filled from the controls by
 * OK_Button_Click before it commits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using CmnDatabaseExt;
using CmnGeneral;
using CmnGeneral.UserInterfaceExt;
using PdbDataModel;
using PdbLoginCommon;

namespace SelreLix
{
	/// <summary>
	/// Interaction logic for AdminOptionsWPF.xaml
	/// </summary>
	public partial class AdminOptionsWPF : Window
	{
		//== Global Members ==--------------------------------------------------------------

		protected SqlConnectionString				m_ConnectionString;
		/// <summary>
		/// Filled by Window_Loaded, or a new empty instance when the database holds none; the
		/// excluded-forms editor changes it directly, and OK_Button_Click replaces its Regions
		/// array.
		/// </summary>
		protected DataFilterCriteria				m_FilterCriteria;
		/// <summary>
		/// Built from the stored UseStrongPasswords flag when no requirements are stored;
		/// OK_Button_Click writes the control values back into this same object.
		/// </summary>
		protected PdbAdminOptions.PasswordRequirements m_PasswordReq;
		/// <summary>
		/// UserClaimMapping is replaced by the claim-mapping editor; LoginProviders is rebuilt from
		/// the provider list on OK.
		/// </summary>
		protected PdbLoginSettings					m_LoginSettings;
		/// <summary>
		/// Sorted by name at load; used to turn stored GUIDs into display names, names back into
		/// GUIDs on save, and as the source of each row's region drop-down.
		/// </summary>
		protected PdbDataContext.RegionInfo[]		m_Regions;

		// Lists of configuration settings stored in the database
		public		string[]	GlobalCfgNames = {
			"Use Strong Passwords",
			"Weak Security Compat",
			"Data Filter Criteria",
			"Field DB Save Folder",
			"Password Requirement"
		};
		/// <summary>
		/// Both arrays are passed to ReadDatabaseSettings, global names first and local names
		/// second.
		/// </summary>
		public		string[]	LocalCfgNames = {
			"Restrict DB Names",
			"Region Select Limit",
			"Login Settings",
			"SiteLicense",
			"SiteKey"
		};

		//================================================================================================
		/// <summary>
		/// Logging Object
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
			System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		//== Constructor(s) ==--------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		public AdminOptionsWPF(SqlConnectionString connectionString)
		{
			InitializeComponent();

			// Only the connection string is kept; loading and saving each open and dispose their
			// own SqlProcessor.
			m_ConnectionString = connectionString;
		}

		//-- Form Events ---------------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			IEnumerable<string> regionNameList;

			// OK_Button_Click returns at once while this is false, so a click during loading does
			// nothing; it is enabled again at the end even if loading failed.
			OK_Button.IsEnabled = false;

			// Read database settings
			try {
				DatabaseCfgValues	cfgValues;

				using (new WaitCursor()) {
					// Reading needs no transaction; only the save path creates one.
					using (SqlProcessor database = new SqlProcessor(m_ConnectionString, bCreateTransaction:false)) {
						cfgValues = PdbDataContext.ReadDatabaseSettings(database, GlobalCfgNames, LocalCfgNames);
						m_Regions = PdbDataContext.GetAvailableRegions(database).OrderBy(r => r.Name).ToArray();
					}
				}

				// Update screen controls with those settings

				if (cfgValues.RestrictDbNames.HasValue)
					RestrictDbNames_CheckBox.IsChecked = cfgValues.RestrictDbNames.Value;
				else {
					RestrictDbNames_CheckBox.IsChecked = false;
					RestrictDbNames_CheckBox.IsEnabled = false;
				}

				// A stored limit of 0 or less means no limit. For example, 0 shows "1" with the
				// checkbox cleared and the text box disabled, while 5 shows "5" with both enabled.
				if (cfgValues.RegionSelectionLimit.HasValue) {
					RegionSelectionLimit_TextBox.Text = Math.Max(1, cfgValues.RegionSelectionLimit ?? 1).ToString();
					RegionSelectionLimit_TextBox.IsEnabled = (cfgValues.RegionSelectionLimit ?? 0) > 0;
					LimitSelectedRegions_CheckBox.IsChecked = (cfgValues.RegionSelectionLimit ?? 0) > 0;
				}
				else {
					// With no stored value, both limit controls are disabled.
					RegionSelectionLimit_TextBox.Text = "1";
					RegionSelectionLimit_TextBox.IsEnabled = false;
					LimitSelectedRegions_CheckBox.IsEnabled = false;
				}

				// A null path becomes an empty combo box text.
				FieldDbSaveLocation_ComboBox.Text = cfgValues.FieldDbSavePath ?? "";

				// Data filtering	
				m_FilterCriteria = cfgValues.FilterCriteria;
				if (m_FilterCriteria == null)
					m_FilterCriteria = new DataFilterCriteria();
				// One name sequence is shared as the drop-down source by every regional row.
				regionNameList = m_Regions.Select(r => r.Name);
				List<RegionFilterDescription>	filterCfg = new List<RegionFilterDescription>();
				// Each stored RegionCriteria becomes a row. A null GUID marks the default row,
				// whose RegionName is null. A GUID matching no available region shows "Unknown",
				// and OK will reject that name on save.
				if (m_FilterCriteria.Regions != null)
					filterCfg.AddRange(
						m_FilterCriteria.Regions.Select(
						rc => new RegionFilterDescription {
								RegionName = rc.RegionGUID == null ? null : m_Regions.Where(r => PdbSettings.GuidsAreEqual(r.GUID, rc.RegionGUID)).SingleOrDefault()?.Name ?? "Unknown",
								Criteria = rc,
								RegionList = rc.RegionGUID == null ? null : regionNameList
							})
						);
				// Ensure list starts with default-entry only
				if (filterCfg.Any() == false || filterCfg[0].RegionName != null) {
					// Runs when the list is empty or does not start with the default row.
					// SingleOrDefault throws if more than one row has a null name. All such rows
					// are removed, and a default with no results window is created if none
					// existed. The default is put first, so a stored order of A, default, B
					// becomes default, A, B.
					RegionFilterDescription	defaultEntry = filterCfg.Where(rc => rc.RegionName == null).SingleOrDefault();
					filterCfg.RemoveAll(rc => rc.RegionName == null);
					if (defaultEntry == null)
						defaultEntry = new RegionFilterDescription { RegionName = null, Criteria = new DataFilterCriteria.RegionCriteria { RegionGUID = null, ResultsWindowDays = null }, RegionList = null };
					filterCfg.Insert(0, defaultEntry);
				}
				// Ensure list ends with new-entry only
				filterCfg.Add(new RegionFilterDescription { RegionName = null, Criteria = null, RegionList = null });
				// The trailing row has null Criteria, so only its ShowNew is visible.
				// FilterNew_Button_Click inserts at Count - 1 to keep it last, and OK_Button_Click
				// skips it.
				DataFiltering_ListView.ItemsSource = filterCfg;

				// Password management
				m_PasswordReq = cfgValues.PasswordReq;
				// The requirements object is built from the strong-password flag when none is
				// stored.
				if (m_PasswordReq == null)
					m_PasswordReq = new PdbAdminOptions.PasswordRequirements(cfgValues.UseStrongPasswords);
				RequireMinLength_CheckBox.IsChecked = m_PasswordReq.RequireMinimumLength;
				PasswordLength_TextBox.Text = m_PasswordReq.MinimumLength.ToString();
				Expire_CheckBox.IsChecked = m_PasswordReq.Expire;
				ExpirationDays_TextBox.Text = m_PasswordReq.ExpirationDays.ToString();
				PreventReuse_CheckBox.IsChecked = m_PasswordReq.PreventReuse;
				PreventReuseDays_TextBox.Text = m_PasswordReq.PreventReuseDays.ToString();
				RequireUpper_CheckBox.IsChecked = m_PasswordReq.RequireUpper;
				RequireLower_CheckBox.IsChecked = m_PasswordReq.RequireLower;
				RequireNumeric_CheckBox.IsChecked = m_PasswordReq.RequireNumeric;
				RequireSymbol_CheckBox.IsChecked = m_PasswordReq.RequireSymbol;
				WeakSecurity_CheckBox.IsChecked = cfgValues.WeakSecurityCompatible;

				// Login Options
				m_LoginSettings = cfgValues.LoginSettings;
				// A missing login-settings value becomes a new PdbLoginSettings instance.
				if (m_LoginSettings == null)
					m_LoginSettings = new PdbLoginSettings();
				LoginAutoCreateAccounts_CheckBox.IsChecked = m_LoginSettings.AutoCreateAccounts;
				LoginDisablePasswordIfLinked_CheckBox.IsChecked = m_LoginSettings.DisablePasswordLoginIfLinked;
				List<ProviderDescription>	providerList = new List<ProviderDescription>();
				if (m_LoginSettings.LoginProviders != null)
					providerList.AddRange(
						m_LoginSettings.LoginProviders.Select(p => new ProviderDescription { Provider = p })
						);
				providerList.Add(new ProviderDescription());	// terminates list with new-provider-only item.
				LoginProviders_ListView.ItemsSource = providerList;

				// Site License
				if (string.IsNullOrEmpty(cfgValues.SiteLicenseSerialNumber))
					SiteLicenseSerialNumber_TextBox.Text = "";
				else
					SiteLicenseSerialNumber_TextBox.Text = RaldaVo.SiteLicensing.PdbLicenseSerialNumber.Parse(cfgValues.SiteLicenseSerialNumber).ToString();
				// The serial number above is shown normalized by Parse then ToString, and a parse
				// failure ends in the catch below. The site key is shown as stored.
				SiteLicenseSiteKey_TextBox.Text = cfgValues.SiteLicenseSiteKey ?? "";
			}
			catch (Exception exc) {
				// A failure leaves the controls set before it with their loaded values and the
				// rest with their XAML defaults.
				DebugHelp.StdException(log, exc);
				MessageBox.Show("Unable to read the database: " + exc.Message);
			}

			OK_Button.IsEnabled = true;
		}

		//------------------------------------------------------------------------------------------------
		private void OK_Button_Click(object sender, RoutedEventArgs e)
		{
			// Guards against clicks before Window_Loaded has finished.
			if (OK_Button.IsEnabled == false)
				return;
			try {
				DatabaseCfgValues	cfgValues = new DatabaseCfgValues();

				using (new WaitCursor()) {
					// Every validation throw below happens before the single Commit call near the
					// end, so a rejected value means nothing is committed.
					using (SqlProcessor database = new SqlProcessor(m_ConnectionString, bCreateTransaction:true)) {

						// region limiting
						cfgValues.RestrictDbNames = RestrictDbNames_CheckBox.IsChecked;

						// region selection limit
						if (LimitSelectedRegions_CheckBox.IsChecked==true) {
							int		Limit;
							// The limit must parse to a positive integer when enabled. When
							// unchecked, 0 is stored, which Window_Loaded reads back as an
							// unchecked, disabled limit.
							if (int.TryParse(RegionSelectionLimit_TextBox.Text, out Limit)==false || Limit <= 0)
								throw new Exception("Invalid region selection limit!");
							cfgValues.RegionSelectionLimit = Limit;
						}
						else {
							cfgValues.RegionSelectionLimit = 0;
						}


						// Database save locations for Field databases
						cfgValues.FieldDbSavePath = FieldDbSaveLocation_ComboBox.Text;

						// server-provided field data filtering criteria - extract results from ItemsSource
						List<RegionFilterDescription>	filterCfg = (List<RegionFilterDescription>) DataFiltering_ListView.ItemsSource;
						// Placeholder rows with null Criteria are skipped. The default row gets a
						// null GUID, and every other row is matched to a region by exact ordinal
						// name. A row left at "" or showing "Unknown" matches nothing and throws.
						List<DataFilterCriteria.RegionCriteria>	attrList = new List<DataFilterCriteria.RegionCriteria>();
						foreach (RegionFilterDescription	regionFilter in filterCfg) {
							if (regionFilter.Criteria != null) {
								// crit is the row's own object, so the GUID is written into the
								// criteria held by the list.
								DataFilterCriteria.RegionCriteria	crit = regionFilter.Criteria;
								if (regionFilter.RegionName == null)
									crit.RegionGUID = null;
								else {
									crit.RegionGUID = m_Regions.Where(r => r.Name.Equals(regionFilter.RegionName, StringComparison.Ordinal)).SingleOrDefault()?.GUID;
									if (string.IsNullOrEmpty(crit.RegionGUID))
										throw DebugHelp.NEW_EXCEPTION("Invalid region selection \"{0}\"!", regionFilter.RegionName);
								}
								attrList.Add(crit);
							}
						}
						// m_FilterCriteria is the instance from load, so ExcludedForms edited in
						// its own dialog is saved with the new Regions.
						m_FilterCriteria.Regions = attrList.ToArray();
						cfgValues.FilterCriteria = m_FilterCriteria;

						// password management
						m_PasswordReq.RequireMinimumLength = RequireMinLength_CheckBox.IsChecked.Value;
						m_PasswordReq.Expire = Expire_CheckBox.IsChecked.Value;
						m_PasswordReq.PreventReuse = PreventReuse_CheckBox.IsChecked.Value;
						m_PasswordReq.RequireUpper = RequireUpper_CheckBox.IsChecked.Value;
						m_PasswordReq.RequireLower = RequireLower_CheckBox.IsChecked.Value;
						m_PasswordReq.RequireNumeric = RequireNumeric_CheckBox.IsChecked.Value;
						m_PasswordReq.RequireSymbol = RequireSymbol_CheckBox.IsChecked.Value;
						// When a requirement is on, its text box must hold a positive integer.
						// When off, a positive value is still saved, and anything else keeps the
						// previous value; for example, an unchecked box with "abc" leaves
						// MinimumLength unchanged.
						if (m_PasswordReq.RequireMinimumLength) {
							int		PasswordLength;
							if (int.TryParse(PasswordLength_TextBox.Text, out PasswordLength)==false || PasswordLength <= 0 )
								throw new Exception("Invalid password minimum length!");
							m_PasswordReq.MinimumLength = PasswordLength;
						}
						else {
							int	PasswordLength;
							if (int.TryParse(PasswordLength_TextBox.Text, out PasswordLength) && PasswordLength > 0)
								m_PasswordReq.MinimumLength = PasswordLength;
						}
						// Expiration days follow the same rule as the minimum length.
						if (m_PasswordReq.Expire) {
							int		PasswordExpiration;
							if (int.TryParse(ExpirationDays_TextBox.Text, out PasswordExpiration)==false || PasswordExpiration <= 0 )
								throw new Exception("Invalid password expiration time!");
							m_PasswordReq.ExpirationDays = PasswordExpiration;
						}
						else {
							int	PasswordExpiration;
							if (int.TryParse(ExpirationDays_TextBox.Text, out PasswordExpiration) && PasswordExpiration > 0)
								m_PasswordReq.ExpirationDays = PasswordExpiration;
						}
						// Reuse days follow the same rule as the minimum length.
						if (m_PasswordReq.PreventReuse) {
							int		PasswordReuse;
							if (int.TryParse(PreventReuseDays_TextBox.Text, out PasswordReuse)==false || PasswordReuse <= 0 )
								throw new Exception("Invalid password reuse time!");
							m_PasswordReq.PreventReuseDays = PasswordReuse;
						}
						else {
							int	PasswordReuse;
							if (int.TryParse(PreventReuseDays_TextBox.Text, out PasswordReuse) && PasswordReuse > 0)
								m_PasswordReq.PreventReuseDays = PasswordReuse;
						}
						// The stored strong-password flag is derived from the requirements, not
						// read from its own control.
						cfgValues.UseStrongPasswords = m_PasswordReq.IsStrongPasswordRequired();
						cfgValues.PasswordReq = m_PasswordReq;
						cfgValues.WeakSecurityCompatible = WeakSecurity_CheckBox.IsChecked.Value;

						// login options
						m_LoginSettings.AutoCreateAccounts = LoginAutoCreateAccounts_CheckBox.IsChecked.Value;
						m_LoginSettings.DisablePasswordLoginIfLinked = LoginDisablePasswordIfLinked_CheckBox.IsChecked.Value;

						// login options - providers
						m_LoginSettings.LoginProviders =
							((List<ProviderDescription>)LoginProviders_ListView.ItemsSource)
							.Where(p => p.Provider != null).Select(p => p.Provider).ToArray();
						// Duplicate names shrink the set below the array length. Two providers
						// added from the same protocol without renaming both carry the protocol
						// name, so the set count is 1 against 2 and the save throws. The default
						// string comparer is case-sensitive, so "A" and "a" both pass.
						HashSet<string>	providerNames = new HashSet<string>(
								m_LoginSettings.LoginProviders.Select(p => p.Name)
							);
						if (providerNames.Count != m_LoginSettings.LoginProviders.Length)
							throw new Exception("Each login provider must have a unique name!");

						cfgValues.LoginSettings = m_LoginSettings;

						// site license
						if (string.IsNullOrEmpty(SiteLicenseSerialNumber_TextBox.Text))
							cfgValues.SiteLicenseSerialNumber = "";
						else
							cfgValues.SiteLicenseSerialNumber = RaldaVo.SiteLicensing.PdbLicenseSerialNumber.Parse(SiteLicenseSerialNumber_TextBox.Text).ToString();
						// The serial number is normalized through Parse and ToString before
						// saving, and an empty box stores "".
						cfgValues.SiteLicenseSiteKey = SiteLicenseSiteKey_TextBox.Text;

						// commit changes to database
						PdbDataContext.WriteDatabaseSettings(database, cfgValues.GlobalValues, cfgValues.LocalValues);
						// Both global and local values are written inside the one transaction
						// created above.
						database.Commit();
					}
				}

				// Set only after Commit, so the dialog closes with true only when the save
				// succeeded.
				DialogResult = true;
			}
			catch (Exception exc) {
				// The dialog stays open after an error, so the user can correct a value and press
				// OK again.
				DbExtensions.SqlException(log, exc);
				MessageBox.Show(exc.Message);
			}
		}

		// Limit Selected Regions CheckBox events ------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		private void LimitSelectedRegions_CheckBox_Checked(object sender, RoutedEventArgs e)
		{
			// Only the text box's enabled state changes here; OK_Button_Click decides from the
			// checkbox alone.
			RegionSelectionLimit_TextBox.IsEnabled = true;
		}

		//------------------------------------------------------------------------------------------------
		private void LimitSelectedRegions_CheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			RegionSelectionLimit_TextBox.IsEnabled = false;
		}

		// Data Filtering Events -----------------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		private void FilterNew_Button_Click(object sender, RoutedEventArgs e)
		{
			try {
				List<RegionFilterDescription>	filterCfg = (List<RegionFilterDescription>) DataFiltering_ListView.ItemsSource;

				// The new row goes before the trailing placeholder. Its RegionName is "", not
				// null, so it counts as a regional row: Remove is visible and Default is hidden,
				// and a region must be chosen before OK.
				filterCfg.Insert(filterCfg.Count - 1, 	new RegionFilterDescription {
						RegionName = "",
						Criteria = new DataFilterCriteria.RegionCriteria {
								 RegionGUID = null,
								 ResultsWindowDays = null
							},
						RegionList = m_Regions.Select(ri => ri.Name)
					}
					);
				// List<T> raises no change notifications, so the view is refreshed by hand after
				// each edit.
				DataFiltering_ListView.Items.Refresh();

			}
			catch (Exception exc) {
				log.ErrorFormat("Caught exception: {0}", exc);
				MessageBox.Show(exc.Message);
			}
		}

		//------------------------------------------------------------------------------------------------
		private void FilterCfg_Button_Click(object sender, RoutedEventArgs e)
		{
			try {
				// The button's DataContext is the row it is drawn in.
				RegionFilterDescription	regionFilter = (RegionFilterDescription) ((Button) sender).DataContext;
				List<RegionFilterDescription>	filterCfg = (List<RegionFilterDescription>) DataFiltering_ListView.ItemsSource;

				// show editor with current config for single entry
				RegionFilterCriteriaWPF	reprtWPF = new RegionFilterCriteriaWPF(regionFilter.RegionName);
				reprtWPF.Owner = this;
				// Applied to every child window this dialog opens, alongside setting Owner.
				ElementHost.EnableModelessKeyboardInterop(reprtWPF); 
				reprtWPF.Criteria = regionFilter.Criteria;
				
				bool?		OK = reprtWPF.ShowDialog();
				if (OK.HasValue && OK.Value==true) {
					// The row takes whatever criteria object the editor returns, and only when it
					// closed with true.
					regionFilter.Criteria = reprtWPF.Criteria;
				}
			}
			catch (Exception exc) {
				log.ErrorFormat("Caught exception: {0}", exc);
				MessageBox.Show(exc.Message);
			}
		}

		//------------------------------------------------------------------------------------------------
		private void FilterRemove_Button_Click(object sender, RoutedEventArgs e)
		{
			try {
				RegionFilterDescription	regionFilter = (RegionFilterDescription) ((Button) sender).DataContext;

				List<RegionFilterDescription>	filterCfg = (List<RegionFilterDescription>) DataFiltering_ListView.ItemsSource;
				// Remove is visible only on named rows (ShowRemove), so the default and
				// placeholder rows are not removed from the UI.
				filterCfg.Remove(regionFilter);
				DataFiltering_ListView.Items.Refresh();
			}
			catch (Exception exc) {
				log.ErrorFormat("Caught exception: {0}", exc);
				MessageBox.Show(exc.Message);
			}
		}

		//--------------------------------------------------------------------------------------------
		private void ExcludedForms_Button_Click(object sender, RoutedEventArgs e)
		{
			try {
				ExcludedFormsWPF	efWPF = new ExcludedFormsWPF();
				efWPF.Owner = this;
				ElementHost.EnableModelessKeyboardInterop(efWPF); 
				
				// The editor works on the list stored in m_FilterCriteria, which reaches the
				// database only when this dialog's OK succeeds.
				efWPF.ExcludedForms = m_FilterCriteria.ExcludedForms;
				
				bool?		OK = efWPF.ShowDialog();
				if (OK.HasValue && OK.Value==true) {
					m_FilterCriteria.ExcludedForms = efWPF.ExcludedForms;
				}
			}
			catch (Exception exc) {
				log.ErrorFormat("Caught exception: {0}", exc);
				MessageBox.Show(exc.Message);
			}
		}

		//------------------------------------------------------------------------------------------------
		private void ClaimMapping_Button_Click(object sender, RoutedEventArgs e)
		{
			// Unlike the filter handlers, this one has no try/catch around the child editor.
			UserClaimMappingWPF	ucmWPF = new UserClaimMappingWPF();
			ucmWPF.Owner = this;
			ElementHost.EnableModelessKeyboardInterop(ucmWPF);

			ucmWPF.UserClaimMapping = m_LoginSettings.UserClaimMapping;
			// The editor receives the sorted region array shared with the filter rows.
			ucmWPF.Regions = m_Regions;

			bool?		OK = ucmWPF.ShowDialog();
			if (OK.HasValue && OK.Value == true) {
				m_LoginSettings.UserClaimMapping = ucmWPF.UserClaimMapping;
			}
		}

		// SSO Providers Events ------------------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		private void SSONew_Button_Click(object sender, RoutedEventArgs e)
		{
			Button			button = (Button)sender;
			// The menu comes from the button's resources and opens anchored to the button; its
			// commands lead to the three SSONew_*_Executed handlers.
			ContextMenu		contextMenu = (ContextMenu)button.FindResource("SSONew_ContextMenu");
			contextMenu.PlacementTarget = button;
			contextMenu.IsOpen = true;
		}

		//------------------------------------------------------------------------------------------------
		private void SSONew_WsFederation_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Each command pairs a protocol with the matching editor window and hands both to
			// SSONew_Handler.
			SSONew_Handler(PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.WS_FEDERATION, new LoginWsFederationWPF());
		}

		//------------------------------------------------------------------------------------------------
		private void SSONew_SAML_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SSONew_Handler(PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.SAML, new LoginSamlWPF());
		}

		//------------------------------------------------------------------------------------------------
		private void SSONew_OIDC_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SSONew_Handler(PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.OPENID_CONNECT, new LoginOidcWPF());
		}

		//------------------------------------------------------------------------------------------------
		private void SSONew_Handler(PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol protocol,
			Window editor)
		{
			editor.Owner = this;
			ElementHost.EnableModelessKeyboardInterop(editor);

			// The provider starts named after its protocol; the editor edits this object through
			// its DataContext.
			editor.DataContext = new PdbLoginCommon.PdbExternalLoginProvider {
				Protocol = protocol,
				Name = protocol.ToString()
			};

			bool?	OK = editor.ShowDialog();
			if (OK.HasValue && OK.Value == true) {
				List<ProviderDescription>		providers = (List<ProviderDescription>) LoginProviders_ListView.ItemsSource;
				// The new provider goes before the trailing placeholder item, which must stay
				// last.
				providers.Insert(
					providers.Count - 1,
					new ProviderDescription { 
						Provider = (PdbLoginCommon.PdbExternalLoginProvider) editor.DataContext
					}
				);
				LoginProviders_ListView.Items.Refresh();
			}
		}

		//------------------------------------------------------------------------------------------------
		private void SSOConfig_Button_Click(object sender, RoutedEventArgs e)
		{
			// The same provider object is handed to the editor, which binds to it directly.
			ProviderDescription				provider = (ProviderDescription) ((Button) sender).DataContext;

			Window							editor;
			// The editor type is chosen from the provider's protocol; any other protocol value
			// throws.
			switch (provider.Provider.Protocol) {
				case PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.WS_FEDERATION: 
					editor = new LoginWsFederationWPF();
					break;
				case PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.SAML: 
					editor = new LoginSamlWPF();
					break;
				case PdbLoginCommon.PdbExternalLoginProvider.ProviderProtocol.OPENID_CONNECT: 
					editor = new LoginOidcWPF();
					break;
				default: 
					throw DebugHelp.NEW_EXCEPTION("Unknown protocol {0}!", provider.Provider.Protocol);
			}

			editor.Owner = this;
			ElementHost.EnableModelessKeyboardInterop(editor);

			editor.DataContext = provider.Provider;

			bool?	OK = editor.ShowDialog();
			if (OK.HasValue && OK.Value == true) {
				// A refresh redraws the name and protocol columns after the editor closes with
				// true.
				LoginProviders_ListView.Items.Refresh();
			}
		}

		//------------------------------------------------------------------------------------------------
		private void SSORemove_Button_Click(object sender, RoutedEventArgs e)
		{
			ProviderDescription		provider = (ProviderDescription) ((Button) sender).DataContext;

			// The prompt reads the row's Protocol and Name wrappers, both from the provider
			// object.
			MessageBoxResult ret = MessageBox.Show(this, $"Remove {provider.Protocol} provider \"{provider.Name}\"?",
				Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (ret == MessageBoxResult.Yes) {
				List<ProviderDescription>	providers = (List<ProviderDescription>) LoginProviders_ListView.ItemsSource;
				providers.Remove(provider);
				LoginProviders_ListView.Items.Refresh();
			}
		}

		//== Helper Classes ==--------------------------------------------------------------

		// This class wraps the PdbExternalLoginProvider so that it is convenient for WPF
		// It exposes some convenience fields used for data binding
		//------------------------------------------------------------------------------------------------
		protected class ProviderDescription 
		{
			/// <summary>
			/// Null only for the trailing placeholder item, which drives the visibility properties
			/// below.
			/// </summary>
			public PdbLoginCommon.PdbExternalLoginProvider	Provider { get; set; }

			public string									Name { get { if (Provider==null) return ""; else return Provider.Name; }}
			public string									Protocol { get { if (Provider == null) return ""; else return Provider.Protocol.ToString(); }}

			/// <summary>
			/// ShowNew and ShowConfig are complementary: only the placeholder shows New, and every
			/// real provider shows Config.
			/// </summary>
			public Visibility								ShowNew { get { if (Provider != null) return Visibility.Hidden; else return Visibility.Visible; } }
			public Visibility								ShowConfig { get { if (Provider != null) return Visibility.Visible; else return Visibility.Hidden; } }
		}

		// This class wraps the RegionFilterCriteria so that it is convenient for WPF
		// It exposes some convenience fields used for data binding
		//------------------------------------------------------------------------------------------------
		protected class RegionFilterDescription
		{
			/// <summary>
			/// With Criteria set, null marks the default row and "" marks a new row with no region
			/// chosen; with Criteria null, the row is the placeholder.
			/// </summary>
			public string											RegionName { get; set; }
			public DataFilterCriteria.RegionCriteria				Criteria { get; set; }

			/// <summary>
			/// Null for the default and placeholder rows, so they offer no region choice.
			/// </summary>
			public IEnumerable<string>								RegionList { get; set; }

			/// <summary>
			/// Only the placeholder shows New. Only the default row shows Default. Every row except
			/// the placeholder shows Cfg. Only named regional rows show Remove.
			/// </summary>
			public Visibility										ShowNew { get { if (Criteria != null) return Visibility.Hidden; else return Visibility.Visible; } }
			public Visibility										ShowDefault { get { if (Criteria == null || RegionName != null) return Visibility.Hidden; else return Visibility.Visible; } }
			public Visibility										ShowCfg { get { if (Criteria == null) return Visibility.Hidden; else return Visibility.Visible; } }
			public Visibility										ShowRemove { get { if (Criteria == null || RegionName == null) return Visibility.Hidden; else return Visibility.Visible; } }
		}
	}
}
