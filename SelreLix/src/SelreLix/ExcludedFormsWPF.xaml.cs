/*
 * Edits a list of device GUID strings in a ListView. The ExcludedForms setter wraps each string in
 * a FormDescription row and appends one row with a null GUID, which serves as the "new"
 * placeholder. The getter reads the rows back and drops that placeholder and any blank rows. The
 * new and remove handlers change the bound List in place and then refresh the view.
 */
using CmnGeneral.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelreLix
{
    /// <summary>
    /// Interaction logic for ExcludedFormsWPF.xaml
    /// </summary>
    public partial class ExcludedFormsWPF : Window
    {
        public string[] ExcludedForms
        {
            get
            {
                List<FormDescription> formdescriptions = (List<FormDescription>)ExcludedForms_ListView.ItemsSource;
                // Filtering out null and empty values turns rows ["a", "", null] into ["a"]. The
                // result is null when ItemsSource was never assigned.
                return formdescriptions?.Where(f => !string.IsNullOrEmpty(f.DeviceGUID)).Select(f => f.DeviceGUID).ToArray();
            }
            set
            {
                List<FormDescription> formdescriptions = new List<FormDescription>();
                if (value != null)
                    formdescriptions.AddRange(value.Select(f => new FormDescription { DeviceGUID = f }));
                // The null-GUID row stays last, so its ShowNew button sits at the bottom of the
                // list.
                formdescriptions.Add(new FormDescription { DeviceGUID = null });
                ExcludedForms_ListView.ItemsSource = formdescriptions;
            }
        }

        protected class FormDescription
        {
            public string DeviceGUID { get; set; }

            /// <summary>
            /// Only the null-GUID placeholder shows the new button. Every real row, including an
            /// empty "" row, shows the remove button instead.
            /// </summary>
            public Visibility ShowNew => DeviceGUID != null ? Visibility.Collapsed : Visibility.Visible;
            public Visibility ShowRemove => DeviceGUID != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public ExcludedFormsWPF()
        {
            InitializeComponent();
        }
        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        private void FormNew_Button_Click(object sender, RoutedEventArgs e)
        {
            List<FormDescription> formdescriptions = (List<FormDescription>)ExcludedForms_ListView.ItemsSource;
            // Inserting at Count - 1 keeps the placeholder last. This cast needs ItemsSource to
            // have been assigned through the ExcludedForms setter.
            formdescriptions.Insert(formdescriptions.Count - 1, new FormDescription { DeviceGUID = "" });
            // List<T> raises no change notifications, so the ListView only shows the insertion
            // after Refresh.
            ExcludedForms_ListView.Items.Refresh();
        }

        private void FormRemove_Button_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button's DataContext is the FormDescription row it was templated for.
            FormDescription formdescription = (FormDescription)((Button)sender).DataContext;
            ((List<FormDescription>)ExcludedForms_ListView.ItemsSource).Remove(formdescription);
            ExcludedForms_ListView.Items.Refresh();
        }

        private void Checkbox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
        }
    }
}
