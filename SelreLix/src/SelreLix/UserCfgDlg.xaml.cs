/*
 * Loads one user account over a remote sync connection into the embedded user control, and saves
 * the edited account back when the user confirms. On load it fetches a connection from the
 * supplied factory, fills AdminOptions if the caller left them unset, reads the regions and the
 * user, then disposes that connection. OK opens a fresh connection and creates the account when no
 * GUID was given, otherwise it updates the existing one. OK stays disabled while loading and in
 * read-only mode.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using SelreLix;

namespace SelreLix
{
	/// <summary>
	/// Interaction logic for UserCfgDlg.xaml
	/// </summary>
	public partial class UserCfgDlg : Window
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Each call yields a new connection, which this class disposes after each use.
		/// </summary>
		protected Func<Task<IPdbSyncRemotable>> m_GetConnectionAsync;
		/// <summary>
		/// Null means the dialog creates a new account instead of editing one.
		/// </summary>
		protected string                        m_UserGUID;
		protected PdbUserConfig2                m_User;
		protected string[]                      m_AllowedRegions;
		protected bool                          m_bReadOnly;

		public PdbLoginCommon.PdbAdminOptions	AdminOptions
		{
			get {
				return this.UserCtrl.AdminOptions;
			}
			set {
				this.UserCtrl.AdminOptions = value;
			}
		}

		public PdbLoginCommon.PdbLoginSettings LoginSettings
		{
			get {
				return this.UserCtrl.LoginSettings;
			}
			set {
				this.UserCtrl.LoginSettings = value;
			}
		}

		public UserCfgDlg(Func<Task<IPdbSyncRemotable>> getConnectionAsync, string userGUID, bool bReadOnly = false)
		{
			InitializeComponent();
			m_GetConnectionAsync = getConnectionAsync;
			m_UserGUID           = userGUID;
			m_bReadOnly          = bReadOnly;
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Disabled first so nothing can be saved before the user has loaded.
			this.OK_Button.IsEnabled = false;

			try {
				using (var waitCsr = new CmnGeneral.UserInterfaceExt.WaitCursor())
				{
					var syncMaster = await m_GetConnectionAsync();
					try {
						//
						// Load AdminOptions if not specified
						//

						if (this.AdminOptions == null) {
							PdbLoginCommon.PdbAdminOptions cfg = null;

							await Task.Run(() => {
								return cfg = syncMaster.GetDatabaseConfiguration();
							});

							// Must be set before UpdateUserDetailsAsync, which reads
							// DefaultPrivilegeLevel from it for new users.
							this.AdminOptions = cfg;
						}

						//
						// Update UserAccountCtrl
						//

						this.UserCtrl.ActiveClaims = syncMaster.ActiveClaims;

						var regions = await Task.Run(() => {
							return syncMaster.GetAvailableRegions();
						});

						// Passing the open connection makes the helper reuse it and leave disposal
						// to the finally below.
						await UpdateUserDetailsAsync(syncMaster);

						this.UserCtrl.Regions     = regions;
						this.UserCtrl.UserAccount = m_User;
					} finally {
						syncMaster?.Dispose();
					}
				}
			}
			catch(Exception ex) {
				log.ErrorFormat("Caught exception: {0}", ex);
				MessageBox.Show(ex.Message);

				this.Close();
			}

			if (!m_bReadOnly)
			{
				this.OK_Button.IsEnabled = true;
			}
		}

		private async void OK_Button_Click(object sender, RoutedEventArgs e)
		{
			// Stays null on any failure or cancel, so the dialog remains open for another attempt.
			DialogResult = null;

			if (this.OK_Button.IsEnabled)
			{
				this.OK_Button.Focus();
				// Disabling the whole window blocks a second click while the save is awaited; it
				// is re-enabled on every path.
				this.IsEnabled = false;

				try {
					m_User = this.UserCtrl.UserAccount;

					using (new CmnGeneral.UserInterfaceExt.WaitCursor())
					{
						var syncMaster = await m_GetConnectionAsync();
						using (syncMaster)
						{
							if (m_UserGUID == null)
							{
								if (string.IsNullOrEmpty(m_User.UserNameClearText)) {
									throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No valid username has been specified!");
								}

								if (this.UserCtrl.NewPassword == null) {
									throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No password has been set!");
								}

								await syncMaster.CreateUserAccount2Async(m_User, this.UserCtrl.NewPassword);
							}
							else
							{
								await syncMaster.UpdateUserAccount2Async(m_UserGUID, m_User, this.UserCtrl.NewPassword);
							}
						}
					}

					DialogResult = true;
				}
				catch(OperationCanceledException) {
					log.Info("Operation canceled");
				}
				catch(Exception ex) {
					CmnGeneral.DebugHelp.StdException(log, ex);
					MessageBox.Show(this, ex.Message);
				}

				this.IsEnabled = true;
			}
		}

		/// <summary>
		/// When no connection is passed it opens and disposes its own; a passed connection stays
		/// owned by the caller.
		/// </summary>
		private async Task UpdateUserDetailsAsync(IPdbSyncRemotable syncMaster = null)
		{
			IPdbSyncRemotable pdbSync = syncMaster;
			if (syncMaster == null) {
				pdbSync = await m_GetConnectionAsync();
			}
			try {
				if (m_UserGUID == null) {
					m_User = new PdbUserConfig2();
					// A new account starts at the configured default privilege.
					m_User.Privilege = (int)this.AdminOptions.DefaultPrivilegeLevel;
				}
				else {
					m_User = await pdbSync.GetUserDetail2Async(m_UserGUID);

					if (m_User == null) {
						throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User not found!");
					}
				}
			}
			finally {
				if (syncMaster == null) {
					pdbSync.Dispose();
				}
			}
		}
	}
}
