/*
 * Dialog that reads a package ID typed as text and, once it parses as a GUID, stores it in
 * PackageID and closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SelreLix
{
   /// <summary>
   /// Interaction logic for PackageFinderWPF.xaml
   /// </summary>
   public partial class PackageFinderWPF : Window
   {
      /// <summary>
      /// Stays null until OK succeeds, so callers should read it only after a true dialog result.
      /// </summary>
      public Guid? PackageID { get; set; }

      public PackageFinderWPF()
      {
         InitializeComponent();
      }

      private void OK_Button_Click(object sender, RoutedEventArgs e)
      {
         if (Guid.TryParse(PackageID_TextBox.Text, out Guid packageID_Guid))
         {
            PackageID = packageID_Guid;
            this.DialogResult = true;
         }
         else
         {
            // On unparseable text the dialog stays open so the user can correct the entry.
            MessageBox.Show(this, "Invalid package ID!", this.Title,
               MessageBoxButton.OK, MessageBoxImage.Error);
         }
      }

      private void Window_Loaded(object sender, RoutedEventArgs e)
      {
         // Focus the text box on load so typing can start at once.
         this.PackageID_TextBox.Focus();
      }
   }
}
