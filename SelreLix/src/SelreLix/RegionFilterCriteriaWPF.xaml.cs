/*
 * Edits a region's results time window, held as a day count in RegionCriteria.ResultsWindowDays,
 * or null when the window checkbox is off. A caller may set Criteria before showing the dialog. On
 * load, the stored days are split into years, months and days, using 365-day years and 30-day
 * months. OK validates the fields, converts them back the same way, creates Criteria if it is
 * absent, and closes with DialogResult true.
 */
using System.Windows;
using static PdbDataModel.DataFilterCriteria;

namespace SelreLix
{
    /// <summary>
    /// Interaction logic for RegionFilterCriteriaWPF.xaml
    /// </summary>
    public partial class RegionFilterCriteriaWPF : Window
    {
        public RegionCriteria Criteria { get; set; }

        public RegionFilterCriteriaWPF(string regionName)
        {
            InitializeComponent();
            // A null region name labels the dialog as applying to all unconfigured regions.
            Region_TextBlock.Text = regionName ?? "All unconfigured regions";
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            // The fields are checked even while the checkbox is off and they are disabled, so they
            // must still hold valid numbers.
            if (!int.TryParse(Years_TextBox.Text, out int years) || years < 0)
            {
                MessageBox.Show(this, "Invalid years entry!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Years_TextBox.Focus();
                return;
            }
            if (!int.TryParse(Months_TextBox.Text, out int months) || months < 0)
            {
                MessageBox.Show(this, "Invalid months entry!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Months_TextBox.Focus();
                return;
            }
            if (!int.TryParse(Days_TextBox.Text, out int days) || days < 0)
            {
                MessageBox.Show(this, "Invalid days entry!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Days_TextBox.Focus();
                return;
            }
            // For example, 1 year, 2 months and 3 days gives 3 + 365 + 60 = 428 days.
            days = days + (years * 365) + (months * 30);

            // Each field may be zero, but their combined total must be positive.
            if (days <= 0)
            {
                MessageBox.Show(this, "Invalid time window!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Days_TextBox.Focus();
                return;
            }

            if (Criteria == null)
            {
                Criteria = new RegionCriteria();
            }
            // An unchecked box stores null, which means no window, and the computed days are
            // dropped.
            Criteria.ResultsWindowDays = (ResultsWindow_CheckBox.IsChecked.Value ? days : null);

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Criteria != null && Criteria.ResultsWindowDays.HasValue)
            {
                int days = Criteria.ResultsWindowDays.Value;
                ResultsWindow_CheckBox.IsChecked = true;
                // For example, 400 days shows as 1 year, 1 month and 5 days, which OK turns back
                // into 400.
                Years_TextBox.Text = (days / 365).ToString();
                days = (days % 365);
                Months_TextBox.Text = (days / 30).ToString();
                days = (days % 30);
                Days_TextBox.Text = days.ToString();
            }
            else
            {
                ResultsWindow_CheckBox.IsChecked = false;
                // With no stored window, the fields default to one year.
                Years_TextBox.Text = "1";
                Months_TextBox.Text = "0";
                Days_TextBox.Text = "0";
            }
            UpdateUI();
        }

        private void UpdateUI()
        {
            Years_TextBox.IsEnabled = ResultsWindow_CheckBox.IsChecked.Value;
            Months_TextBox.IsEnabled = ResultsWindow_CheckBox.IsChecked.Value;
            Days_TextBox.IsEnabled = ResultsWindow_CheckBox.IsChecked.Value;
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }
    }
}
