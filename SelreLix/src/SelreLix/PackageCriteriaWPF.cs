/*
 * A WPF dialog that edits a PackageCriteria search filter. The Criteria setter loads a criteria
 * object into checkbox-gated controls and into a list of table/field/value rows that ends with a
 * blank placeholder row; the getter reads the controls back into a new PackageCriteria. The
 * constructor must run before the setter, because the setter matches regions against m_RegionList
 * and gives each row m_TableList. UpdateUI enables each input only while its checkbox is checked,
 * and the OK handler validates the inputs before setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdbDataModel;
using PdbDataModel.Entities;
using PdbLoginCommon;

namespace SelreLix
{
    public partial class PackageCriteriaWPF : Window
    {
        /// <summary>
        /// One row of the table-values list. A null TableList marks the trailing placeholder row,
        /// which shows the New button instead of Remove.
        /// </summary>
        protected class TableValueDescription
        {
            public PdbDataModel.PdbDataContext.TABLE_ID? TableID { get; set; }
            /// <summary>
            /// A null TableID maps to "Any" and back. Any other string must be an exact TABLE_ID
            /// member name, or Enum.Parse throws.
            /// </summary>
            public string TableName { get { return !TableID.HasValue ? "Any" : TableID.Value.ToString(); } set { if (value.Equals("Any")) TableID = null; else TableID = (PdbDataModel.PdbDataContext.TABLE_ID)Enum.Parse(typeof(PdbDataModel.PdbDataContext.TABLE_ID), value); } }
            public string FieldName { get; set; }
            public string FieldValue { get; set; }
            public string[] TableList { get; set; }
            /// <summary>
            /// ShowNew and ShowRemove are opposites, so each row shows exactly one of its two
            /// buttons.
            /// </summary>
            public Visibility ShowNew { get { return TableList == null ? Visibility.Visible : Visibility.Collapsed; } }
            public Visibility ShowRemove { get { return TableList == null ? Visibility.Collapsed : Visibility.Visible; } }
        }

        /// <summary>
        /// Holds "Any" followed by the schema's table names in alphabetical order. Every real row
        /// shares this array as its dropdown source.
        /// </summary>
        protected readonly string[] m_TableList;
        protected readonly PdbDataModel.PdbDataContext.RegionInfo[] m_RegionList;

        public PackageCriteria Criteria
        {
            get
            {
                PackageCriteria res = new PackageCriteria();

                // An unchecked criterion becomes null, so a date or text left in a disabled
                // control is ignored.
                res.StartTime = (StartTime_CheckBox.IsChecked.Value ? StartTime_DatePicker.SelectedDate : null);
                res.EndTime = (EndTime_CheckBox.IsChecked.Value ? EndTime_DatePicker.SelectedDate : null);
                res.Description = (Description_CheckBox.IsChecked.Value ? Description_TextBox.Text : null);
                res.UserGUID = (UserGuid_CheckBox.IsChecked.Value ? UserGuid_TextBox.Text : null);

                // When the checkbox is unchecked, RegionList is left unset.
                if (Regions_CheckBox.IsChecked.Value)
                {
                    List<string> region_guid_list = new List<string>(Regions_ListBox.SelectedItems.Count);

                    foreach (object obj in Regions_ListBox.SelectedItems)
                        region_guid_list.Add(((PdbDataModel.PdbDataContext.RegionInfo)obj).GUID);

                    res.RegionList = region_guid_list.ToArray();
                }

                res.SearchContents = SearchPackage_CheckBox.IsChecked.Value;
                res.SearchUnappliedData = SearchUnapplied_CheckBox.IsChecked.Value;
                // The combo box's item order must match the CombineMode values, because the index
                // is cast directly; the setter does the reverse with (int).
                res.Mode = (PackageCriteria.CombineMode)Mode_ComboBox.SelectedIndex;

                List<TableValueDescription> tv_list = (List<TableValueDescription>)TableValues_ListView.ItemsSource;

                // Dropping rows with a null TableList excludes the placeholder row, so only rows
                // added through New or loaded by the setter are returned.
                res.ValueList = tv_list.Where(tv => tv.TableList != null).Select(tv =>
                    new PackageCriteria.TableValue()
                    {
                        TableID = tv.TableID,
                        FieldName = tv.FieldName,
                        FieldValue = tv.FieldValue
                    }).ToArray();

                return res;
            }

            set
            {
                StartTime_CheckBox.IsChecked = (value.StartTime != null);
                // An absent date still puts today's UTC date in the picker, so ticking the
                // checkbox later shows a usable default.
                StartTime_DatePicker.SelectedDate = (value.StartTime != null ? value.StartTime.Value : DateTime.UtcNow.Date);

                EndTime_CheckBox.IsChecked = (value.EndTime != null);
                EndTime_DatePicker.SelectedDate = (value.EndTime != null ? value.EndTime.Value : DateTime.UtcNow.Date);

                // An empty Description is treated the same as null and leaves the checkbox
                // unticked.
                Description_CheckBox.IsChecked = !string.IsNullOrEmpty(value.Description);
                Description_TextBox.Text = (value.Description ?? "");

                UserGuid_CheckBox.IsChecked = !string.IsNullOrEmpty(value.UserGUID);
                UserGuid_TextBox.Text = (value.UserGUID ?? "");

                Regions_CheckBox.IsChecked = (value.RegionList != null && value.RegionList.Any());
                Regions_ListBox.SelectedItems.Clear();

                if (value.RegionList != null)
                    foreach (string region_guid in value.RegionList)
                    {
                        // GUIDs are compared with PdbSettings.GuidsAreEqual rather than ==. A GUID
                        // that matches no known region is skipped, and Single throws if two
                        // regions match.
                        var regions = m_RegionList.Where(item => PdbSettings.GuidsAreEqual(item.GUID, region_guid));

                        if (regions.Any())
                            Regions_ListBox.SelectedItems.Add(regions.Single());
                    }

                SearchPackage_CheckBox.IsChecked = value.SearchContents;
                SearchUnapplied_CheckBox.IsChecked = value.SearchUnappliedData;
                Mode_ComboBox.SelectedIndex = (int)value.Mode;

                // A null ValueList yields no real rows, so the list then holds only the
                // placeholder.
                List<TableValueDescription> tv_list = (value.ValueList == null ? new PackageCriteria.TableValue[] { } : value.ValueList)
                    .Select(tv => new TableValueDescription()
                    {
                        TableID = tv.TableID,
                        FieldName = tv.FieldName,
                        FieldValue = tv.FieldValue,
                        TableList = m_TableList
                    }).ToList();

                tv_list.Add(new TableValueDescription());   // helper for 'New' button

                // ItemsSource must be this List instance, because the getter and both button
                // handlers cast it back to List<TableValueDescription>.
                TableValues_ListView.ItemsSource = tv_list;

                UpdateUI();
            }
        }

        public PackageCriteriaWPF(PdbDataModel.PdbDataContext.RegionInfo[] regionList, IPdbSchema schema)
        {
            InitializeComponent();
            // The capacity is one more than the table count to leave room for the leading "Any"
            // entry.
            List<string> table_name_list = new List<string>(schema.TableSyncOrder.Length + 1);
            table_name_list.Add("Any");
            table_name_list.AddRange(schema.TableSyncOrder.Select(id => id.ToString()).OrderBy(n => n));
            m_TableList = table_name_list.ToArray();
            m_RegionList = regionList;
            Regions_ListBox.ItemsSource = regionList;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            // The dates are compared only when both are checked. If either date is null, the
            // lifted > returns false and the check passes.
            if (StartTime_CheckBox.IsChecked.Value && EndTime_CheckBox.IsChecked.Value &&
                    StartTime_DatePicker.SelectedDate > EndTime_DatePicker.SelectedDate)
            {
                MessageBox.Show(this, "The selected end time precedes the start time!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                StartTime_DatePicker.Focus();
                return;
            }

            if (Description_CheckBox.IsChecked.Value && string.IsNullOrEmpty(Description_TextBox.Text))
            {
                MessageBox.Show(this, "No description text provided!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Description_TextBox.Focus();
                return;
            }

            if (UserGuid_CheckBox.IsChecked.Value && string.IsNullOrEmpty(UserGuid_TextBox.Text))
            {
                MessageBox.Show(this, "No user GUID provided!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                UserGuid_TextBox.Focus();
                return;
            }

            if (Regions_CheckBox.IsChecked.Value && Regions_ListBox.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "No regions selected!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Regions_ListBox.Focus();
                return;
            }

            // A count of 1 or less means the list holds only the placeholder row, so no real table
            // value exists.
            if ((SearchPackage_CheckBox.IsChecked.Value || SearchUnapplied_CheckBox.IsChecked.Value) && 
                    TableValues_ListView.Items.Count <= 1)
            {
                MessageBox.Show(this, "No package values specified!", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                TableValues_ListView.Focus();
                return;
            }

            // Setting DialogResult to true closes a dialog opened with ShowDialog and makes that
            // call return true.
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        private void ValueNew_Button_Click(object sender, RoutedEventArgs e)
        {
            List<TableValueDescription> tv = (List<TableValueDescription>)TableValues_ListView.ItemsSource;

            // Inserting at Count - 1 keeps the placeholder row last. With two real rows plus the
            // placeholder, Count is 3 and the new row goes to index 2.
            tv.Insert(tv.Count - 1,
                new TableValueDescription()
                {
                    TableID = null,
                    FieldName = "",
                    FieldValue = "",
                    TableList = m_TableList
                });

            // Items.Refresh is needed because a plain List raises no change notifications, so the
            // ListView would not show the new row otherwise.
            TableValues_ListView.Items.Refresh();
        }

        private void ValueRemove_Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row it sits in. Only real rows can reach this
            // handler, because the placeholder's Remove button is collapsed.
            TableValueDescription tv = (TableValueDescription)((Button)sender).DataContext;
            ((List<TableValueDescription>)TableValues_ListView.ItemsSource).Remove(tv);
            TableValues_ListView.Items.Refresh();
        }

        private void Checkbox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Re-syncs each input's enabled state with its checkbox. It is called on load, after the
        /// Criteria setter runs and on every checkbox change.
        /// </summary>
        private void UpdateUI()
        {
            StartTime_DatePicker.IsEnabled = StartTime_CheckBox.IsChecked.Value;
            EndTime_DatePicker.IsEnabled = EndTime_CheckBox.IsChecked.Value;
            Description_TextBox.IsEnabled = Description_CheckBox.IsChecked.Value;
            UserGuid_TextBox.IsEnabled = UserGuid_CheckBox.IsChecked.Value;
            Regions_ListBox.IsEnabled = Regions_CheckBox.IsChecked.Value;

            // The mode combo box and the values list are both enabled when either search checkbox
            // is checked, and disabled only when both are clear.
            Mode_ComboBox.IsEnabled = TableValues_ListView.IsEnabled = SearchPackage_CheckBox.IsChecked.Value || SearchUnapplied_CheckBox.IsChecked.Value;
        }
    }
}
