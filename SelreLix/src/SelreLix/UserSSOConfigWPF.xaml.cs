/*
 * Edits a user's linked external logins as rows bound to a ListView. The LoginList setter wraps
 * each login as a row that carries the provider list, then appends one trailing row without a
 * provider list. New rows are inserted just before that trailing row, and the getter reads back
 * only rows that have a provider list. The constructor must set m_ProviderList before LoginList is
 * assigned, because each row copies it.
 */
using static PdbLoginCommon.PdbUserManagement;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelreLix
{
    /// <summary>
    /// Interaction logic for UserSSOConfigWPF.xaml
    /// </summary>
    public partial class UserSSOConfigWPF : Window
    {
        protected string[] m_ProviderList;

        protected class LoginDescription
        {
            public string Provider
            { get; set; }
            public string UserID
            { get; set; }

            public string[] ProviderList
            { get; set; }

            /// <summary>
            /// ShowNew and ShowRemove are exclusive: a null ProviderList marks the placeholder row,
            /// which shows the add button instead of a remove button.
            /// </summary>
            public Visibility ShowNew
            { get { return (ProviderList != null) ? Visibility.Collapsed : Visibility.Visible; } }

            public Visibility ShowRemove
            { get { return (ProviderList != null) ? Visibility.Visible : Visibility.Collapsed; } }
        }

        public PdbExternalLogin[] LoginList
        {
            get
            {
                // Filtering on ProviderList drops the placeholder row; DisplayName reuses the
                // provider name.
                return ((List<LoginDescription>)this.LinkedLogins_ListView.ItemsSource).Where(l => l.ProviderList != null).Select(l => new PdbExternalLogin() { Authority = l.Provider, Subject = l.UserID, DisplayName = l.Provider }).ToArray();
            }
            set
            {
                var list = value.Select(l => new LoginDescription() { Provider = l.Authority, UserID = l.Subject, ProviderList = this.m_ProviderList }).ToList();
                // The empty row stays last so LoginNew_Button_Click can insert at Count - 1
                // without moving it.
                list.Add(new LoginDescription());
                this.LinkedLogins_ListView.ItemsSource = list;
            }
        }

        public UserSSOConfigWPF(string[] providerList)
        {
            InitializeComponent();

            if (providerList == null)
            {
                throw new System.ArgumentNullException(nameof(providerList));
            }

            this.m_ProviderList = providerList;
        }


        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void LoginNew_Button_Click(object sender, RoutedEventArgs e)
        {
            var list = (List<LoginDescription>)this.LinkedLogins_ListView.ItemsSource;
            // With an empty provider list, the new row's provider falls back to an empty string.
            list.Insert(list.Count - 1, new LoginDescription() { Provider = this.m_ProviderList.Any() ? this.m_ProviderList[0] : "", ProviderList = this.m_ProviderList });
            // A plain List raises no change notifications, so the view must be refreshed by hand.
            this.LinkedLogins_ListView.Items.Refresh();
        }

        private void LoginRemove_Button_Click(object sender, RoutedEventArgs e)
        {
            LoginDescription login = (LoginDescription)((Button)sender).DataContext;
            ((List<LoginDescription>)this.LinkedLogins_ListView.ItemsSource).Remove(login);
            this.LinkedLogins_ListView.Items.Refresh();
        }
    }
}
