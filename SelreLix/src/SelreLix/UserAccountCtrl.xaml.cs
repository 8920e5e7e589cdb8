/*
 * Edits one user account object held in DataContext in a WPF control, showing its privilege level,
 * home region, retrieval-region permissions, password state and external SSO logins. AdminOptions
 * and ActiveClaims must be assigned before an account is shown, because UpdateUI reads them
 * without null checks. UserAccount and Regions may be assigned in either order, since the Regions
 * setter re-applies an account that is already present. Control events write straight into that
 * same account object and call UpdateUI, which enables or locks controls from the signed-in level,
 * the admin options and the edited account. Reading UserAccount folds the remaining control state
 * into the account, while a requested password stays separate in NewPassword.
 */
using PdbDataModel;
using PdbLoginCommon;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using RegionInfo = PdbDataModel.PdbDataContext.RegionInfo;

namespace SelreLix
{
    public partial class UserAccountCtrl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Null means no password change has been requested. The dialog in SetPassword_Click sets
        /// it, and it is never written into the account object here, so the host must read it
        /// separately.
        /// </summary>
        public string NewPassword;                          // Desired new password set by user.
        /// <summary>
        /// Recomputed on every UserAccount assignment and set to true by the unlock button. It
        /// therefore stays true only until the next account is shown.
        /// </summary>
        protected bool m_bAllowUsernameEdit;

        /// <summary>
        /// Read by UpdateUI for the manager permission option and by the password dialog's
        /// deficiency check.
        /// </summary>
        public PdbAdminOptions AdminOptions { get; set; }
        /// <summary>
        /// Used only to list login provider names for the SSO dialog; a null value or a null
        /// provider list yields an empty list.
        /// </summary>
        public PdbLoginSettings LoginSettings { get; set; }

        public PdbUserManagement.PdbClaims ActiveClaims { get; set; }       // Who has logged in to the server.


        /// <summary>
        /// Returns the DataContext object itself, not a copy. Changes made by the event handlers
        /// are therefore already in it, and the getter adds the state that no handler writes back.
        /// </summary>
        public PdbUserConfig2 UserAccount
        {
            get
            {
                // Throws if DataContext holds no PdbUserConfig2, so Regions only reads this when
                // DataContext is non-null.
                var user = (PdbUserConfig2)DataContext;

                // Bind various controls to sub-properties that the master control doesn't know about.
                user.Privilege = PrivilegeLevelComboBox.SelectedIndex;
                // Without a selection the account falls back to the GUID of the All-regions pseudo
                // item that Regions places at index 0.
                user.RegionGuid = RegionComboBox.SelectedItem == null ? "REGION_CRS_____" : ((RegionInfo)((ListBoxItem)RegionComboBox.SelectedItem).Tag).GUID;

                // A fresh permissions object replaces the account's previous one on every read,
                // built only from the checkbox and the list selection.
                var pi = new PdbUserManagement.PdbUserPermissionsInfo();
                pi.RestrictDatabaseRetrieval = RestrictDatabaseRetrievalCheckBox.IsChecked.Value;

                // Example: with three regions listed and the first and third selected, the list
                // ends up holding exactly those two GUIDs in list order.
                for (int i = 0; i < RestrictRetrievalRegionsListBox.Items.Count; i++)
                {
                    var e = (ListBoxItem)RestrictRetrievalRegionsListBox.Items[i];
                    var region = (RegionInfo)e.Tag;
                    if (e.IsSelected)
                        pi.AllowedRetrievalRegions.Add(region.GUID);
                }
                user.PermissionsInfo = pi;

                return user;
            }
            set
            {
                // DataContext must be set first, because selecting items below can raise the
                // selection handlers, and those read DataContext.
                DataContext = value;

                // Assign SelectedIndex instead of SelectedItem here since the combobox items are dynamically created.
                if (value.Privilege == null)
                    PrivilegeLevelComboBox.SelectedIndex = 0;
                else
                    PrivilegeLevelComboBox.SelectedIndex = (int)value.Privilege;

                // The stored GUID is compared ordinally. When no item matches, index 0 is used,
                // which is the All-regions pseudo item once Regions has been assigned.
                if (value.RegionGuid == null)
                    RegionComboBox.SelectedIndex = 0;
                else
                {
                    bool bSet = false;
                    foreach (var item in RegionComboBox.Items)
                    {
                        if (value.RegionGuid.Equals(((RegionInfo)((ListBoxItem)item).Tag).GUID, StringComparison.Ordinal))
                        { 
                            // This raises RegionSelectionChanged, which stores the same GUID back
                            // and runs UpdateUI against the new account.
                            RegionComboBox.SelectedItem = item;
                            bSet = true;
                            break;
                        }
                    }
                    if (!bSet)
                        RegionComboBox.SelectedIndex = 0;
                }

                // Set the permissions after any combo boxes or listboxes since those can alter them.
                var pi = value.PermissionsInfo;
                if (pi == null)
                    pi = new PdbUserManagement.PdbUserPermissionsInfo();        // Ensure non-null for passing into DataContext.
                // A null PermissionsInfo is shown as an unchecked box with no regions selected.
                RestrictDatabaseRetrievalCheckBox.IsChecked = pi.RestrictDatabaseRetrieval;
                var allowedRegions = pi.AllowedRetrievalRegions;
                // Each listed region is selected exactly when its GUID is in the allowed list;
                // GUIDs with no matching list item are ignored.
                for (int i = 0; i < RestrictRetrievalRegionsListBox.Items.Count; i++)
                {
                    var item = (ListBoxItem)RestrictRetrievalRegionsListBox.Items[i];
                    var region = (RegionInfo)item.Tag;
                    item.IsSelected = allowedRegions.Contains(region.GUID);
                }

                m_bAllowUsernameEdit = value.UserGUID == null;          // Only allow username edit if it has not been saved yet.

                UpdateUI();
            }
        }


        /// <summary>
        /// Write-only. Each assignment rebuilds both region lists from scratch in the order given.
        /// </summary>
        public RegionInfo[] Regions
        {
            set
            {
                // Clearing drops the account's region selections, and the region combo's handler
                // would reset its home region, so the account is taken with its selections first
                // and set again once the lists are rebuilt.
                var account = DataContext == null ? null : UserAccount;
                // The handler is detached so that clearing the combo does not write a
                // null-selection fallback into the account before it can be re-applied.
                RegionComboBox.SelectionChanged -= RegionSelectionChanged;
                RegionComboBox.Items.Clear();
                RestrictRetrievalRegionsListBox.Items.Clear();
                RegionComboBox.SelectionChanged += RegionSelectionChanged;

                // Create a pseudo Region for the global access region (not an element in the region database).
                // Add it to the region combo only, however, since it should not restrict databases.
                var items = RegionComboBox.Items;
                // This pseudo item is always index 0, which is the fallback selection used by the
                // UserAccount setter.
                items.Add(new ListBoxItem() { Content = "All regions", Tag = new RegionInfo() { GUID = "REGION_CRS_____", Name = "All regions" } });

                foreach (var region in value)
                {
                    items.Add(new ListBoxItem() { Content = region.Name, Tag = region });

                    // Only real regions go into the retrieval-restriction list, so the pseudo GUID
                    // can never become an allowed retrieval region.
                    RestrictRetrievalRegionsListBox.Items.Add(new ListBoxItem() { Content = region.Name, Tag = region });
                }
                // Regions can be assigned after UserAccount.
                if (account != null)
                    UserAccount = account;
                // With no account assigned yet, this call does nothing because DataContext is
                // null.
                UpdateUI();
            }
        }

        /// <summary>
        /// Items are added in the order returned by Enum.GetValues, so an item's position equals
        /// the count of non-negative levels before it. The setter and PrivilegeSelectionChanged
        /// treat that position as the stored Privilege value.
        /// </summary>
        public UserAccountCtrl()
        {
            InitializeComponent();

            // Initialize the privilege level combo.
            foreach (PdbUserManagement.PDB_PRIVILEGE_LEVEL n in Enum.GetValues(typeof(PdbUserManagement.PDB_PRIVILEGE_LEVEL)))
            {
                if ((int)n < 0)         // Exclude negative levels.
                    continue;           

                switch (n)
                {
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.Technician:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Level I (Technician)", Tag = n });
                        break;
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.User:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Level II (User)", Tag = n });
                        break;
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.PowerUser:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Level III (Power User)", Tag = n });
                        break;
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.Manager:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Level IV (Manager)", Tag = n });
                        break;
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.Administrator:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Level V (Administrator)", Tag = n });
                        break;
                    case PdbUserManagement.PDB_PRIVILEGE_LEVEL.FormDesigner:
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = "Form Designer", Tag = n });
                        break;
                    default:
                        // Any level without a label here is still listed, under its enum name, so
                        // the indexes of later items do not shift.
                        PrivilegeLevelComboBox.Items.Add(new ComboBoxItem() { Content = n.ToString(), Tag = n });
                        break;
                }
            }
        }

        /// <summary>
        /// Central refresh called after every state change. It reads the account, derives
        /// permissions and, as side effects, can change the account's Privilege and
        /// RestrictToRegion.
        /// </summary>
        private void UpdateUI()
        {
            var userConfig = (PdbUserConfig2)DataContext;
            if (userConfig != null)
            {
                bool bAdmin = ActiveClaims.PrivilegeLevel == PdbUserManagement.PDB_PRIVILEGE_LEVEL.Administrator;
                bool bManager = ActiveClaims.PrivilegeLevel == PdbUserManagement.PDB_PRIVILEGE_LEVEL.Manager;
                // Managers can modify accounts only when the admin option allows it, and never an
                // account whose stored level is Administrator. A null Privilege, which becomes the
                // most restrictive level further down, is not Administrator.
                bool bModify = bAdmin || (AdminOptions.ManagerCanAdministerUserAccounts && bManager && userConfig.Privilege != (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.Administrator);
                // bCompliance is true when the signed-in user's feature mask has the 64 bit set.
                // It is used only to let managers enable the compliance checkbox.
                bool bCompliance = ((int)ActiveClaims.FeatureMask & 64) != 0;

                // If the user logged in is editing their own account, don't allow them to disable their account!
                bool bCurUser = userConfig.UserGUID != null && PdbSettings.GuidsAreEqual(userConfig.UserGUID, ActiveClaims.UserGUID);

                // The account whose clear-text name is "administrator", in any letter case, has
                // its name, level and disabled flag locked, even for administrators.
                bool bTarAdmin = userConfig.UserNameClearText != null && userConfig.UserNameClearText.Equals("administrator", StringComparison.OrdinalIgnoreCase);

                // Shown only for a saved account that the signed-in user may modify, that is not
                // the built-in administrator, and whose name is not already unlocked.
                AllowUsernameEdit_Button.Visibility = userConfig.UserGUID != null && bModify && !bTarAdmin && !m_bAllowUsernameEdit ? Visibility.Visible : Visibility.Hidden;
                UserNameTextBox.IsReadOnly = !m_bAllowUsernameEdit;
                // Example: a new unsaved account with no password chosen shows "Not set", a saved
                // one shows "No change", and either shows "To be set" once NewPassword is
                // assigned.
                PasswordInfoLabel.Content = NewPassword == null ? (userConfig.UserGUID == null ? "Not set" : "No change") : "To be set";

                // The two password-policy boxes are mutually exclusive. Checking one clears and
                // disables the other, and unchecking it re-enables both on the next refresh.
                // Without modify rights both stay disabled with their values unchanged.
                if (!bModify)
                {
                    CannotChangePassCheckBox.IsEnabled = false;
                    MustChangePassCheckBox.IsEnabled = false;
                }
                else if (CannotChangePassCheckBox.IsChecked.Value)
                {
                    MustChangePassCheckBox.IsChecked = false;
                    MustChangePassCheckBox.IsEnabled = false;
                }
                else if (MustChangePassCheckBox.IsChecked.Value)
                {
                    CannotChangePassCheckBox.IsChecked = false;
                    CannotChangePassCheckBox.IsEnabled = false;
                }
                else
                {
                    CannotChangePassCheckBox.IsEnabled = true;
                    MustChangePassCheckBox.IsEnabled = true;
                }

                // Users editing their own account can change neither their own level nor their
                // disabled state.
                PrivilegeLevelComboBox.IsEnabled = bModify && !bTarAdmin && !bCurUser;
                DisableAccountCheckBox.IsEnabled = bModify && !bTarAdmin && !bCurUser;

                // A manager can't set an account to Administrator level.
                if (!bAdmin && bModify)
                {
                    if (userConfig.Privilege == (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.Administrator)
                        userConfig.Privilege = (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.Manager;      // A manager can set this.
                }

                // SSO configurations.
                if (userConfig.ExternalLogins != null && userConfig.ExternalLogins.Any())
                {
                    // Lists each linked login's authority, comma separated.
                    SSO_TextBox.Text = string.Join(", ", userConfig.ExternalLogins.Select(l => l.Authority));
                    ClearSSO_Button.IsEnabled = true;
                }
                else
                {
                    SSO_TextBox.Text = "No SSO identity assigned.";
                    ClearSSO_Button.IsEnabled = false;
                }

                // The region list is usable only while retrieval restriction is checked. Its
                // selection is kept while it is disabled and is still read by the getter.
                RestrictRetrievalRegionsListBox.IsEnabled = RestrictDatabaseRetrievalCheckBox.IsChecked.Value;

                if (userConfig.Privilege == null)
                    userConfig.Privilege = 0;           // Most restrictive by default.

                // Per-account feature restrictions apply only to modifiable accounts whose level
                // is neither Administrator nor FormDesigner.
                bool bRegularUser = bModify && (int)userConfig.Privilege != (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.Administrator && (int)userConfig.Privilege != (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.FormDesigner;

                // Compares the numeric enum values, so this depends on PowerUser and any higher
                // levels having larger values.
                OnlyOwnJobs_CheckBox.IsEnabled = bRegularUser && (int)userConfig.Privilege >= (int)PdbUserManagement.PDB_PRIVILEGE_LEVEL.PowerUser;
                HideAssetTree_CheckBox.IsEnabled = bRegularUser;
                HideAddressBook_CheckBox.IsEnabled = bRegularUser;
                RestrictJobProperties_CheckBox.IsEnabled = bRegularUser;
                // Restricting to a region needs a real home region. With the All-regions GUID the
                // option is cleared in both the checkbox and the account.
                if (bRegularUser && !PdbSettings.GuidsAreEqual((userConfig).RegionGuid, "REGION_CRS_____"))
                    RestrictToRegion_CheckBox.IsEnabled = true;
                else
                {
                    RestrictToRegion_CheckBox.IsChecked = false;
                    userConfig.RestrictToRegion = false;
                    RestrictToRegion_CheckBox.IsEnabled = false;
                }
                IsViewerAccount_CheckBox.IsEnabled = bRegularUser;
                // Administrators can always enable compliance for a regular account, and managers
                // can only when their claims carry the compliance bit.
                EnableCompliance_CheckBox.IsEnabled = bRegularUser && (bAdmin | (bManager & bCompliance));
            }
        }

        /// <summary>
        /// Shared checkbox handler that only re-runs UpdateUI so that dependent controls follow the
        /// new check state.
        /// </summary>
        private void CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        private void SetPassword_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is disposed on exit whether it was confirmed or cancelled.
            using (var setPasswordForm = new SetPasswordForm())
            {
                var user = UserAccount;             // Get account with form data integrated.
                // Candidate passwords are checked against the admin password rules and the name
                // and full name currently typed, not the saved values.
                setPasswordForm.GetPasswordDeficiency = (string password) => { return PdbUserManagement.GetPasswordDeficiency(AdminOptions, password, UserNameTextBox.Text, FullNameTextBox.Text, null); };
                setPasswordForm.ShowDialog();
                // A cancelled dialog leaves any earlier requested password in place.
                if (setPasswordForm.NewPassword != null)
                    NewPassword = setPasswordForm.NewPassword;
            }
            UpdateUI();
        }

        private void ConfigSSO_Button_Click(object sender, RoutedEventArgs e)
        {
            var userAccount = (PdbUserConfig2)DataContext;
            // The dialog receives only provider names. Without login settings it opens with an
            // empty provider list.
            var providerNames = LoginSettings?.LoginProviders == null ? new string[] { } : LoginSettings.LoginProviders.Select(p => p.Name).ToArray();
            // A null login list is passed as an empty array, so the dialog always receives a
            // non-null list.
            var ssoWindow = new UserSSOConfigWPF(providerNames) { LoginList = userAccount.ExternalLogins ?? new PdbUserManagement.PdbExternalLogin[] { } };
            ssoWindow.Owner = Window.GetWindow(this);
            // Keyboard input is routed to this WPF window when the control is hosted through
            // Windows Forms interop.
            ElementHost.EnableModelessKeyboardInterop(ssoWindow);           // Allow tab traversal, esp. in menus.
            var b = ssoWindow.ShowDialog();
            // ShowDialog returns a nullable bool, and the logins are replaced only on an explicit
            // true. Closing or cancelling keeps the old list.
            if (b != null && b.Value)
            {
                userAccount.ExternalLogins = ssoWindow.LoginList;
                UpdateUI();
            }
        }

        private void ClearSSO_Button_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Remove all account links to external logins?", "RaldaVo User SSO Configuration", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                var userAccount = (PdbUserConfig2)DataContext;
                // An empty array rather than null is stored. UpdateUI treats both as having no SSO
                // identity and disables this button.
                userAccount.ExternalLogins = new PdbUserManagement.PdbExternalLogin[] { };
                UpdateUI();
            }
        }

        private void AllowUsernameEdit_Button_Click(object sender, RoutedEventArgs e)
        {
            // The unlock lasts until the next UserAccount assignment, which recomputes this flag
            // from UserGUID.
            m_bAllowUsernameEdit = true;
            UpdateUI();
        }

        private void PrivilegeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var userAccount = (PdbUserConfig2)DataContext;
            // The item's position is stored as the level. Example: choosing the third item stores
            // 2, the value of the third non-negative level.
            userAccount.Privilege = PrivilegeLevelComboBox.SelectedIndex;
            UpdateUI();
        }

        private void RegionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var userAccount = (PdbUserConfig2)DataContext;
            // Mirrors the getter's fallback. A cleared or empty combo stores the All-regions GUID,
            // which then makes UpdateUI clear RestrictToRegion.
            userAccount.RegionGuid = RegionComboBox.SelectedItem == null ? "REGION_CRS_____" : ((RegionInfo)((ListBoxItem)RegionComboBox.SelectedItem).Tag).GUID;
            UpdateUI();
        }
    }
}
