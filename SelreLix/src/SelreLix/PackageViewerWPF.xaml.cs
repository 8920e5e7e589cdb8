/*
 * Browses a database's package history and active packages one page at a time, shows the selected
 * package's JSON and any unapplied data, and lets the user edit and save that JSON, change its
 * custom script or re-apply its rejected changes. Each list page holds up to 1000 rows ordered by
 * ApplyOrder and starting at a chosen ApplyOrder. A search runs on a pool thread through a
 * SearchParameters instance, walking the history backwards and reporting matches through an
 * IProgress created on the UI thread. ReportSearchProgress accepts reports only from the instance
 * held in m_ActiveSearch. Stopping a search clears that instance's m_SearchTask, which DoSearch
 * checks after every row. m_DisplayedItem records which package fills the text boxes, and Save and
 * Reapply act on it.
 */
using CmnDatabaseExt;
using CmnGeneral;
using CmnWebAppExt;
using log4net;
using Newtonsoft.Json.Linq;
using PdbDataModel;
using PdbDataModel.ChangePackager;
using PdbDataModel.Entities;
using PdbLoginCommon;
using static PdbLoginCommon.PdbUserManagement;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SelreLix
{
    /// <summary>
    /// Interaction logic for PackageViewerWPF.xaml
    /// </summary>
    public partial class PackageViewerWPF : Window
    {
        /// <summary>
        /// Logger named after the declaring type; used for exceptions caught throughout the window.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every PdbDataContext in this window, including the search's, is opened with this value,
        /// so it has to be set before the window loads.
        /// </summary>
        public SqlConnectionString ConnectionString { get; set; }

        /// <summary>
        /// Set in Window_Loaded: a synthetic cross-regional entry first, then the database's
        /// regions sorted by name; handed to the criteria dialog.
        /// </summary>
        protected PdbDataContext.RegionInfo[] m_RegionList;           // List of available Regions
        protected IPdbSchema m_PdbSchema;                             // Schema of current table being displayed

        /// <summary>
        /// Compared by reference in UpdateContents so that selecting the same item again does not
        /// reload its JSON; Save and Reapply act on this item.
        /// </summary>
        protected PackageDisplayInfo m_DisplayedItem;                 // Package being displayed in contents
        /// <summary>
        /// Passed into the criteria dialog and replaced when it returns OK, so the next dialog
        /// starts from the last criteria used.
        /// </summary>
        protected PackageCriteria m_SearchCriteria = new PackageCriteria(); // The last-used search criteria
        /// <summary>
        /// Null when no search is running; Search_Button_Click uses this to decide between starting
        /// and stopping.
        /// </summary>
        protected SearchParameters m_ActiveSearch;                    // Search parameters for the currently active search, if any

        /// <summary>
        /// State for one search run. ReportSearchProgress tells runs apart by reference, so reports
        /// from a stopped or replaced run are dropped.
        /// </summary>
        protected class SearchParameters
        {
            public PackageCriteria m_Criteria;
            public SqlConnectionString m_ConnectionString;
            /// <summary>
            /// A report with a null package means the run finished.
            /// </summary>
            public IProgress<Tuple<SearchParameters, PackageDisplayInfo>> m_Progress;
            /// <summary>
            /// Doubles as the stop flag: the UI thread sets it to null and DoSearch checks it after
            /// each row.
            /// </summary>
            public Task m_SearchTask;

            /// <summary>
            /// Runs on a pool thread. It reads the history newest first in pages of up to 1000 and
            /// reports each row that passes CheckCriteria, until no rows remain or the run is
            /// stopped.
            /// </summary>
            public void DoSearch()
            {
                using (var db = new PdbDataContext(m_ConnectionString, null, false, true, true, false))
                {
                    // Paging starts one past the newest ApplyOrder so the first page's "<"
                    // condition still includes the newest package (at 1 with no history). Each
                    // page then moves backwards to just below the oldest row seen so far.
                    long minOrder = (db._PackageHistory.Max(p => (long?)p.ApplyOrder) ?? 0) + 1;
                    // The left join leaves UnappliedSize null for packages without a row in
                    // _UnresolvedConflicts, and CheckCriteria relies on that null.
                    const string sql = @"
SELECT TOP(1000) ph.ApplyOrder, ph.PackageID, ph.Signature, ph.SignatureTime, ph.AffectedRegion AS Region,
       ph.Description, ph.UserGUID,
       DATALENGTH(ph.PackageData) AS PackageSize,
       DATALENGTH(uc.UnappliedData) AS UnappliedSize
FROM _PackageHistory ph LEFT OUTER JOIN _UnresolvedConflicts uc
     ON (ph.PackageID = uc.PackageID)
WHERE (ph.ApplyOrder < @lastApplyOrder)
ORDER BY ph.ApplyOrder DESC;
";
                    // Example: with a newest ApplyOrder of 2500, the first query uses < 2501; if
                    // its last row is 1501, the next query uses < 1501, and so on down.
                    while (minOrder > 0)
                    {
                        // Search each page of 1000 results until we run out of candidates or reach the max
                        bool fFoundAny = false;
                        foreach (var item in db.Database.SqlQuery<PackageDisplayInfo>(sql, DbExtensions.MakeSqlParameter("@lastApplyOrder", minOrder)))
                        {
                            fFoundAny = true;
                            // Set before filtering, so the next page always starts below every row
                            // already read, whether that row matched or not.
                            minOrder = item.ApplyOrder;
                            if (CheckCriteria(item))
                            {
                                m_Progress.Report(new Tuple<SearchParameters, PackageDisplayInfo>(this, item));
                            }
                            // Stop is checked only between rows, so one more match can still be
                            // reported after Stop; ReportSearchProgress drops it because the run
                            // is no longer active.
                            if (m_SearchTask == null)
                            {
                                // If the task was cancelled, just shut down
                                minOrder = 0;
                                break;
                            }
                        }
                        // An empty page means the history is used up, so the outer loop ends.
                        if (!fFoundAny)
                        {
                            // No older packages remain
                            minOrder = 0;
                        }
                    }
                    // The final null report lets ReportSearchProgress reset the UI; it is left out
                    // when the run was stopped, because the stopper already did that.
                    if (m_SearchTask != null)
                    {
                        // Mark the search complete if it wasn't interrupted
                        m_Progress.Report(new Tuple<SearchParameters, PackageDisplayInfo>(this, null));
                    }
                    // Only reads were made, so the transaction is rolled back.
                    db.Rollback();
                }
            }

            /// <summary>
            /// Cheap metadata tests come first, and the first failure excludes the package without
            /// loading any JSON. Package and unapplied JSON are fetched only when the criteria ask
            /// for content search.
            /// </summary>
            protected bool CheckCriteria(PackageDisplayInfo packageInfo)
            {
                bool fIncludePackage = true;
                // The time range is inclusive at both ends; either bound may be absent.
                if (m_Criteria.StartTime.HasValue && packageInfo.SignatureTime < m_Criteria.StartTime.Value)
                {
                    fIncludePackage = false;
                }
                else if (m_Criteria.EndTime.HasValue && packageInfo.SignatureTime > m_Criteria.EndTime.Value)
                {
                    fIncludePackage = false;
                }
                else if (m_Criteria.Description != null && 0 > (packageInfo.Description?.IndexOf(m_Criteria.Description, StringComparison.OrdinalIgnoreCase) ?? -1))
                {
                    fIncludePackage = false;
                }
                else if (m_Criteria.UserGUID != null && !PdbSettings.GuidsAreEqual(packageInfo.UserGUID, m_Criteria.UserGUID))
                {
                    fIncludePackage = false;
                }
                else if (m_Criteria.RegionList != null && !m_Criteria.RegionList.Contains(packageInfo.Region, StringComparer.OrdinalIgnoreCase))
                {
                    fIncludePackage = false;
                }
                else if (!m_Criteria.SearchContents && m_Criteria.SearchUnappliedData && packageInfo.UnappliedSize == null)
                {
                    fIncludePackage = false;
                }
                else
                {
                    try
                    {
                        // With neither content flag set, the metadata tests above decide alone.
                        if (m_Criteria.SearchContents || m_Criteria.SearchUnappliedData)
                        {
                            bool fMainPackage = true;
                            bool fUnappliedData = true;
                            // A separate short-lived context per package, since the outer DoSearch
                            // context is busy streaming the paged query.
                            using (var db = new PdbDataContext(m_ConnectionString, null, false, true, false, false))
                            {
                                if (m_Criteria.SearchContents)
                                {
                                    var packageJson = db.GetPackageJson(packageInfo.PackageID);
                                    fMainPackage = CheckJson(packageJson);
                                }
                                if (m_Criteria.SearchUnappliedData)
                                {
                                    if (packageInfo.UnappliedSize != null)
                                    {
                                        var unappliedJson = db.GetUnappliedJson(packageInfo.PackageID);
                                        fUnappliedData = CheckJson(unappliedJson);
                                    }
                                    else
                                    {
                                        fUnappliedData = false;
                                    }
                                }
                                db.Rollback();
                            }
                            // With both flags set, a match in either JSON is enough. With one flag
                            // set, the unused result stays true, so the outcome equals the other.
                            // Example: only SearchContents and fMainPackage false means excluded.
                            if (m_Criteria.SearchContents && m_Criteria.SearchUnappliedData)
                            {
                                if (!fMainPackage && !fUnappliedData)
                                {
                                    fIncludePackage = false;
                                }
                            }
                            else if (!fMainPackage || !fUnappliedData)
                            {
                                fIncludePackage = false;
                            }
                        }
                    }
                    catch
                    {
                        // If we couldn't check the package, exclude it from the results
                        fIncludePackage = false;
                    }
                }
                return fIncludePackage;
            }

            /// <summary>
            /// Combines CheckValue over ValueList. All mode starts true and stops at the first
            /// miss; any other mode starts false and stops at the first hit. So an empty list
            /// matches in All mode and fails in the other mode.
            /// </summary>
            protected bool CheckJson(string json)
            {
                Package package = new Package(JObject.Parse(json));
                bool res = m_Criteria.Mode == PackageCriteria.CombineMode.All;
                foreach (var tv in m_Criteria.ValueList)
                {
                    bool fMatch = CheckValue(package, tv);
                    if (m_Criteria.Mode == PackageCriteria.CombineMode.All)
                    {
                        if (!fMatch)
                        {
                            res = false;
                            break;
                        }
                    }
                    else if (fMatch)
                    {
                        res = true;
                        break;
                    }
                }
                return res;
            }

            /// <summary>
            /// True when any change set passing the TableID filter has a change whose Key, Old or
            /// New object holds the field with the wanted value. A null TableID accepts every
            /// table.
            /// </summary>
            protected static bool CheckValue(Package package, PackageCriteria.TableValue tv)
            {
                bool fMatch = false;
                foreach (var changeSet in package.Changes)
                {
                    if (tv.TableID == null || tv.TableID.Value == changeSet.TableID)
                    {
                        // With no field name and no value, merely touching the table counts as a
                        // match.
                        if (string.IsNullOrEmpty(tv.FieldName) && string.IsNullOrEmpty(tv.FieldValue))
                        {
                            fMatch = true;
                            break;
                        }
                        foreach (var change in changeSet.Changes)
                        {
                            if (change.Key != null)
                            {
                                JToken fieldData = change.Key[tv.FieldName];
                                if (fieldData != null)
                                {
                                    // An empty FieldValue means the field only needs to be
                                    // present; otherwise its string form must equal FieldValue,
                                    // ignoring case.
                                    if (string.IsNullOrEmpty(tv.FieldValue) || tv.FieldValue.Equals(fieldData.ToObject<string>(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        fMatch = true;
                                        break;
                                    }
                                }
                            }
                            if (change.Old != null)
                            {
                                JToken fieldData = change.Old[tv.FieldName];
                                if (fieldData != null)
                                {
                                    if (string.IsNullOrEmpty(tv.FieldValue) || tv.FieldValue.Equals(fieldData.ToObject<string>(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        fMatch = true;
                                        break;
                                    }
                                }
                            }
                            if (change.New != null)
                            {
                                JToken fieldData = change.New[tv.FieldName];
                                if (fieldData != null)
                                {
                                    if (string.IsNullOrEmpty(tv.FieldValue) || tv.FieldValue.Equals(fieldData.ToObject<string>(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        fMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The inner breaks leave only the loop over changes, so this carries the match
                    // out of the loop over change sets.
                    if (fMatch)
                    {
                        break;
                    }
                }
                return fMatch;
            }
        }

        public PackageViewerWPF()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Activates claims with PrivilegeLevel set to the complement of NONE before opening the
        /// database. It then builds the region list, keeps the schema for the criteria dialog and
        /// loads the first page.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Get available regions
            var pdbUserClaims = new PdbClaims()
                {
                    UserGUID = "",
                    UserName = "",
                    FeatureMask = 0,
                    SignatureKey = "",
                    PrivilegeLevel = ~PDB_PRIVILEGE_LEVEL.NONE,
                    UserLoggingLevel = 0
                };
            pdbUserClaims.ActivateClaims();
            using (var db = new PdbDataContext(ConnectionString, null, false, true, false, false))
            {
                var cs = new PdbDataContext.RegionInfo()
                {
                    GUID = "REGION_CRS_____",
                    Name = "Cross-regional",
                };
                // Union keeps the cross-regional entry first and adds each database region that is
                // not already present.
                this.m_RegionList = new PdbDataContext.RegionInfo[] { cs }.Union(db.GetAvailableRegions().OrderBy(r => r.Name)).ToArray();
                this.m_PdbSchema = db.Schema;
                db.Rollback();
            }
            // The page start comes from the tab's text box, or, when that text does not parse, is
            // computed from the newest ApplyOrder.
            UpdatePackageList();
        }

        private void Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            UpdatePackageList();
        }

        /// <summary>
        /// After OK, reloads the list around the found package and selects it.
        /// </summary>
        private void Find_Button_Click(object sender, RoutedEventArgs e)
        {
            PackageFinderWPF finder = new PackageFinderWPF();
            finder.Owner = this;
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(finder);
            bool? okClicked = finder.ShowDialog();
            if (okClicked == true)
            {
                UpdatePackageList(finder.PackageID);
            }
        }

        /// <summary>
        /// The criteria button is disabled while a search runs (SetSearchState), so m_ActiveSearch
        /// is null here and the call below always starts a new search rather than stopping one.
        /// </summary>
        private void Criteria_Button_Click(object sender, RoutedEventArgs e)
        {
            PackageCriteriaWPF criteriaDlg = new PackageCriteriaWPF(m_RegionList, m_PdbSchema);
            criteriaDlg.Owner = this;
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(criteriaDlg);
            criteriaDlg.Criteria = m_SearchCriteria;
            bool? okClicked = criteriaDlg.ShowDialog();
            if (okClicked == true)
            {
                m_SearchCriteria = criteriaDlg.Criteria;
                Search_Button_Click(null, null);
            }
        }

        private void Search_Button_Click(object sender, RoutedEventArgs e)
        {
            if (m_ActiveSearch == null)
            {
                // Clicked START button
                m_ActiveSearch = new SearchParameters()
                {
                    m_Criteria = m_SearchCriteria,
                    m_ConnectionString = ConnectionString,
                    m_Progress = new Progress<Tuple<SearchParameters, PackageDisplayInfo>>(ReportSearchProgress),
                };
                SearchPackage_ListView.Items.Clear();
                Results_TextBlock.Text = $"Searching... (0 results)";
                // The Progress was created on the UI thread, so ReportSearchProgress runs on the
                // UI thread even though DoSearch runs on a pool thread. The lambda keeps this
                // search, since Stop or a new search may change m_ActiveSearch before it runs.
                var search = m_ActiveSearch;
                search.m_SearchTask = Task.Run(() => search.DoSearch());
                // A search that fails (a database error) ends like a finished one, with its error
                // shown.
                search.m_SearchTask.ContinueWith(t =>
                {
                    // Task exceptions arrive wrapped in an AggregateException, so the underlying
                    // database error is the inner one.
                    DebugHelp.StdException(log, t.Exception.InnerException);
                    // The message box appears only if this run is still the active one, not after
                    // it was stopped or replaced.
                    if (ReferenceEquals(search, m_ActiveSearch))
                        MessageBox.Show(this, t.Exception.InnerException.Message);
                    // The same null report a finished run sends, so a failed active run resets the
                    // button and count; ReportSearchProgress ignores it otherwise.
                    ReportSearchProgress(new Tuple<SearchParameters, PackageDisplayInfo>(search, null));
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
                SetSearchState(true);
            }
            else
            {
                // Clicked STOP button
                var searchTask = m_ActiveSearch.m_SearchTask;
                // Signals DoSearch to stop after its current row.
                m_ActiveSearch.m_SearchTask = null;
                // Detaching the run here makes ReportSearchProgress ignore any report that is
                // still queued.
                m_ActiveSearch = null;
                // The "latest" prefix marks a list cut short because the task was still running.
                Results_TextBlock.Text = $"{(searchTask.IsCompleted ? "" : "latest ")} {SearchPackage_ListView.Items.Count} results";
                SetSearchState(false);
            }
        }

        /// <summary>
        /// Shows the selected item of the newly chosen tab: index 2 is search results, 1 is active
        /// packages, and anything else is master history.
        /// </summary>
        private void Package_TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DebugHelp.TRACE("Package_TabControl_SelectionChanged({0})\n", sender);
            try
            {
                var listView =
                    (Package_TabControl.SelectedIndex == 2 ? SearchPackage_ListView :  // Search results tab
                     Package_TabControl.SelectedIndex == 1 ? ActivePackage_ListView :  // Active packages tab
                     MasterPackage_ListView);                                        //  Master package history tab
                UpdateContents((PackageDisplayInfo)listView.SelectedItem);
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex);
                MessageBox.Show(this, ex.Message);
            }
        }

        private void Package_ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DebugHelp.TRACE("Package_ListView_SelectionChanged({0})\n", sender);
            try
            {
                // A single newly selected item is shown; a deselection, which adds no items,
                // clears the text boxes.
                if (e.AddedItems.Count == 1)
                {
                    PackageDisplayInfo packageItem = (PackageDisplayInfo)e.AddedItems[0];
                    UpdateContents(packageItem);
                }
                else
                {
                    UpdateContents(null);
                }
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex);
                MessageBox.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Reloads both text boxes only when the item differs by reference from the one shown.
        /// Unapplied JSON is fetched only when the list row reported unapplied data.
        /// </summary>
        private void UpdateContents(PackageDisplayInfo packageItem)
        {
            if (!ReferenceEquals(m_DisplayedItem, packageItem))
            {
                if (packageItem == null)
                {
                    PackageJson_TextBox.Text = "";
                    UnappliedJson_TextBox.Text = "";
                }
                else
                {
                    using (new UserInterfaceExt.WaitCursor())
                    {
                        using (var db = new PdbDataContext(ConnectionString, null, false, true, false, false))
                        {
                            this.PackageJson_TextBox.Text = FormatPackage(db.GetPackageJson(packageItem.PackageID));
                            if (packageItem.UnappliedSize != null)
                            {
                                this.UnappliedJson_TextBox.Text = FormatPackage(db.GetUnappliedJson(packageItem.PackageID));
                            }
                            else
                            {
                                this.UnappliedJson_TextBox.Text = "";
                            }
                            db.Commit();
                        }
                    }
                }
                // Recorded only after loading succeeds, so after an exception a new selection of
                // the same item tries again.
                m_DisplayedItem = packageItem;
            }
        }

        /// <summary>
        /// Works on the text box contents, including unsaved edits. An empty script removes the
        /// CustomScript property, otherwise it is set. The reformatted JSON goes back into the text
        /// box, and nothing reaches the database until Save.
        /// </summary>
        private void CustomSQL_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = JObject.Parse(PackageJson_TextBox.Text);
                JToken customScript = package["CustomScript"];
                string sql = (customScript == null ? "" : customScript.ToObject<string>());
                TextEditorWPF editor = new TextEditorWPF();
                editor.Owner = this;
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(editor);
                editor.Content = sql;
                bool? okClicked = editor.ShowDialog();
                if (okClicked == true)
                {
                    sql = editor.Content;
                    if (string.IsNullOrEmpty(sql))
                    {
                        package.Remove("CustomScript");
                    }
                    else
                    {
                        package["CustomScript"] = JToken.FromObject(sql);
                    }
                    PackageJson_TextBox.Text = package.ToString();
                }
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex);
                MessageBox.Show(this, ex.Message);
            }
        }

        private void Save_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only items with a Region are saved. The master query fills Region from
                // AffectedRegion; the active query selects no Region column.
                if (m_DisplayedItem != null && m_DisplayedItem.Region != null)
                {
                    using (new UserInterfaceExt.WaitCursor())
                    {
                        using (var db = new PdbDataContext(ConnectionString, null, false, true, false, false))
                        {
                            // Writes the text box as it stands.
                            db.SetPackageJson(m_DisplayedItem.PackageID, PackageJson_TextBox.Text);
                            db.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex);
                MessageBox.Show(this, ex.Message);
            }
        }

        private async void Reapply_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null UnappliedSize compares false here, so only packages with unapplied data
                // are re-applied.
                if (m_DisplayedItem != null && m_DisplayedItem.UnappliedSize > 0)
                {
                    using (var statusForm = new StatusForm(null))
                    {
                        try
                        {
                            statusForm.Text = "Re-apply Package";
                            statusForm.Show();
                            // The task engine is obtained on the UI thread before the work moves
                            // to a pool thread.
                            var taskEngine = BackgroundTasks.GetTaskEngine(ConnectionString);
                            await Task.Run(() =>
                            {
                                // The claims used for the re-apply carry the current Windows
                                // domain and user name.
                                var pdbUserClaims = new PdbClaims()
                                {
                                    UserGUID = "",
                                    UserName = $@"{Environment.UserDomainName}\{Environment.UserName}",
                                    PasswordHash = "",
                                    FeatureMask = 0,
                                    PrivilegeLevel = ~PDB_PRIVILEGE_LEVEL.NONE,
                                    UserLoggingLevel = 0
                                };
                                pdbUserClaims.ActivateClaims();
                                // Starts the re-apply as a background task. CompleteAsyncTask then
                                // waits for it to finish, reporting progress to the status form.
                                long taskID = BackgroundTasks.ReapplyRejectedChanges(taskEngine, m_DisplayedItem.PackageID);
                                PdbSyncDirect.CompleteAsyncTask(taskEngine, taskID, statusForm, new TaskProgress("Reapplying package...", 0, null), 0);
                            });
                            // Reached only if the re-apply threw nothing; errors are printed to
                            // the status form instead.
                            statusForm.ProgressMarshaller.Report(new OperationProgress("Reapply complete.", 100, "Complete"));
                        }
                        catch (System.Security.SecurityException se)
                        {
                            log.ErrorFormat("Caught exception: {0}", se);
                            statusForm.PrintLine(se.Message);
                        }
                        catch (Exception ex)
                        {
                            DebugHelp.StdException(log, ex);
                            statusForm.PrintLine(ex.Message);
                        }
                        // The status form stays open, showing its output, until the user closes
                        // it.
                        statusForm.IsComplete = true;
                        await statusForm.WaitForUserClose();
                    }
                }
            }
            catch (System.Security.SecurityException se)
            {
                log.ErrorFormat("Caught exception: {0}", se);
                MessageBox.Show(se.Message);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Caught exception: {0}", ex);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Loads one page of up to 1000 rows into the master list, or into the active list when tab
        /// 1 is selected (the search tab falls back to the master list). With a packageID the page
        /// is placed around that package and it is selected; otherwise the page starts at the text
        /// box value or at a start computed from the newest ApplyOrder.
        /// </summary>
        private void UpdatePackageList(Guid? packageID = null)
        {
            bool fMasterHistory = (Package_TabControl.SelectedIndex != 1);
            var packageListView = (fMasterHistory ? MasterPackage_ListView : ActivePackage_ListView);
            var packageStartAt_TextBox = (fMasterHistory ? MasterStartAt_TextBox : ActiveStartAt_TextBox);
            try
            {
                using (new UserInterfaceExt.WaitCursor())
                {
                    using (var db = new PdbDataContext(ConnectionString, null, false, true, false, false))
                    {
                        // Null when the package is not in the chosen table.
                        Func<Guid, long?> lookupID = fMasterHistory
                            ? _id => db._PackageHistory.AsNoTracking().Where(p => p.PackageID == _id).SingleOrDefault()?.ApplyOrder
                            : _id => db._ActivePackages.AsNoTracking().Where(p => p.PackageID == _id).SingleOrDefault()?.ApplyOrder;
                        Func<long> maxID = fMasterHistory
                            ? () => db._PackageHistory.Max(p => p.ApplyOrder)
                            : () => db._ActivePackages.Any() ? db._ActivePackages.Max(p => p.ApplyOrder) : -1;
                        long startingApplyOrder;
                        if (packageID != null)
                        {
                            var order = lookupID(packageID.Value);
                            if (order == null)
                            {
                                MessageBox.Show(this, $"No package found having ID {packageID.Value.ToString().ToUpperInvariant()}", this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            else
                            {
                                // Starts 500 rows before the package so it falls inside the
                                // 1000-row page. Example: ApplyOrder 1234 gives a start of 734,
                                // and 300 gives -200, clamped to 0.
                                startingApplyOrder = (order.Value - 500);
                                if (startingApplyOrder < 0)
                                {
                                    startingApplyOrder = 0;
                                }
                                packageStartAt_TextBox.Text = startingApplyOrder.ToString();
                            }
                        }
                        else if (!long.TryParse(packageStartAt_TextBox.Text, out startingApplyOrder))
                        {
                            long maxApplyOrder = maxID() + 1;
                            // Rounds down to a multiple of 500 and, if that would leave 500 rows
                            // or fewer, steps back another 500. Example: newest 1234 gives 1235,
                            // rounded to 1000; 235 rows is too few, so the start becomes 500 and
                            // the page shows 500 to 1234.
                            startingApplyOrder = maxApplyOrder - maxApplyOrder % 500;
                            if (maxApplyOrder - startingApplyOrder <= 500)
                            {
                                startingApplyOrder -= 500;
                            }
                            if (startingApplyOrder < 0)
                            {
                                startingApplyOrder = 0;
                            }
                            packageStartAt_TextBox.Text = startingApplyOrder.ToString();
                        }
                        // Both loaders return arrays, which the cast below depends on; the rows
                        // are read before the context is disposed.
                        packageListView.ItemsSource = (fMasterHistory
                            ? GetMasterPackageList(db, startingApplyOrder)
                            : GetActivePackageList(db, startingApplyOrder));
                        db.Commit();
                    }
                    if (packageID != null)
                    {
                        // Single throws if the package is missing from the page, and the error is
                        // shown by the catch below.
                        var packageItem = ((PackageDisplayInfo[])packageListView.ItemsSource).Where(i => i.PackageID == packageID.Value).Single();
                        packageListView.ScrollIntoView(packageItem);
                        packageListView.SelectedItem = packageItem;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelp.StdException(log, ex);
                MessageBox.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Up to 1000 history rows in ascending ApplyOrder from the given start, with region,
        /// description and unapplied size taken from the joined query.
        /// </summary>
        private IEnumerable<PackageDisplayInfo> GetMasterPackageList(PdbDataContext db, long startingApplyOrder = 0)
        {
            const string sql = @"
SELECT TOP(1000) ph.ApplyOrder, ph.PackageID, ph.Signature, ph.SignatureTime, ph.AffectedRegion AS Region,
       ph.Description, ph.UserGUID,
       DATALENGTH(ph.PackageData) AS PackageSize,
       DATALENGTH(uc.UnappliedData) AS UnappliedSize
FROM _PackageHistory ph LEFT OUTER JOIN _UnresolvedConflicts uc
     ON (ph.PackageID = uc.PackageID)
WHERE ApplyOrder >= @startingApplyOrder
ORDER BY ApplyOrder;
";
            return db.Database.SqlQuery<PackageDisplayInfo>(sql, DbExtensions.MakeSqlParameter("@startingApplyOrder", startingApplyOrder)).ToArray();
        }

        /// <summary>
        /// Active packages keep no time or user columns, so both are decoded from each row's
        /// signature; region, description and unapplied size stay unfilled.
        /// </summary>
        private IEnumerable<PackageDisplayInfo> GetActivePackageList(PdbDataContext db, long startingApplyOrder = 0)
        {
            const string sql = @"
SELECT TOP(1000) ApplyOrder, PackageID, Signature, DATALENGTH(PackageData) AS PackageSize
FROM _ActivePackages
WHERE ApplyOrder >= @startingApplyOrder
ORDER BY ApplyOrder;
";
            var packageInfoList = db.Database.SqlQuery<PackageDisplayInfo>(sql, DbExtensions.MakeSqlParameter("@startingApplyOrder", startingApplyOrder)).ToArray();
            foreach (var packageInfo in packageInfoList)
            {
                var sig = new PackageSignature(packageInfo.Signature);
                packageInfo.SignatureTime = sig.Data.SignatureTime;
                packageInfo.UserGUID = sig.Data.UserGUID;
            }
            return packageInfoList;
        }

        /// <summary>
        /// Pretty-prints valid JSON; any text that fails to parse is returned unchanged so it can
        /// still be viewed and edited.
        /// </summary>
        private string FormatPackage(string packageText)
        {
            try
            {
                packageText = JObject.Parse(packageText).ToString();
            }
            catch
            { }
            return packageText;
        }

        /// <summary>
        /// Runs on the UI thread through the Progress created in Search_Button_Click. Reports from
        /// any run other than m_ActiveSearch are ignored.
        /// </summary>
        private void ReportSearchProgress(Tuple<SearchParameters, PackageDisplayInfo> progress)
        {
            if (object.ReferenceEquals(progress.Item1, m_ActiveSearch))
            {
                if (progress.Item2 == null)
                {
                    // Done
                    Results_TextBlock.Text = $"{SearchPackage_ListView.Items.Count} results";
                    m_ActiveSearch = null;
                    SetSearchState(false);
                }
                else
                {
                    SearchPackage_ListView.Items.Add(progress.Item2);
                    // The result list is capped at 1000: reaching it stops the run the same way
                    // the Stop button does, and the count is labelled "latest".
                    if (SearchPackage_ListView.Items.Count >= 1000)
                    {
                        m_ActiveSearch.m_SearchTask = null;
                        m_ActiveSearch = null;
                        SetSearchState(false);
                        Results_TextBlock.Text = $"latest {SearchPackage_ListView.Items.Count} results";
                    }
                    else
                    {
                        Results_TextBlock.Text = $"Searching... ({SearchPackage_ListView.Items.Count} results)";
                    }
                }
            }
        }

        /// <summary>
        /// Keeping the criteria button disabled during a search ensures Criteria_Button_Click only
        /// ever starts a search, never stops one.
        /// </summary>
        private void SetSearchState(bool bInProgress)
        {
            if (bInProgress)
            {
                // Search started
                this.Criteria_Button.IsEnabled = false;
                this.Search_Button.Content = "Stop";
            }
            else
            {
                // Search completed
                this.Criteria_Button.IsEnabled = true;
                this.Search_Button.Content = "Search";
            }
        }
    }
}
