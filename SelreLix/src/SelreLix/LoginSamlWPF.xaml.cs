/*
 * Asks for a name and closes with a true dialog result only when the name text box has text. An
 * empty name produces a warning box and leaves the window open.
 */
using CmnGeneral.Extensions;
using System;
using System.Windows;

namespace SelreLix
{
    /// <summary>
    /// Interaction logic for LoginSamlWPF.xaml
    /// </summary>
    public partial class LoginSamlWPF : Window
    {
        public LoginSamlWPF()
        {
            InitializeComponent();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            // Validation failures are thrown and caught here, so the message appears as a warning
            // and the user can correct the entry.
            try
            {
                if (string.IsNullOrEmpty(Name_TextBox.Text))
                    throw new Exception("The name field is required.");
                this.UpdateBindingSources();
                // Assigning DialogResult ends the modal dialog, so ShowDialog returns true.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
