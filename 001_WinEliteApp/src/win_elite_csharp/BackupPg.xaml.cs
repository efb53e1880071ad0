/*
 * Shows the user's backup plans in a list view, built from one registry subkey per plan under the
 * current user's hive, and lets the user add, edit, delete and run them. When the page loads,
 * LoadPlans rebuilds the list. The buttons then act on the selected row's sID, which is that
 * plan's registry subkey name. After any change the list is reloaded and the main window is asked
 * to re-read its real-time plans. One plan can be flagged by name in Setting.ini, and the
 * App.Copying flag is raised while a backup dialog is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Win32;

namespace win_elite_csharp
{
    public class BackupItem {
	    public string str_FileName { get; set; }
    }
}
namespace win_elite_csharp
{
    /// <summary>
    /// BackupPg.xaml 的互動邏輯
    /// </summary>
    public partial class BackupPg : Page
    {
        /// <summary>
        /// Owning window, used as the owner of dialogs, for page switching and for the real-time
        /// plan refresh; it is set only by the constructor.
        /// </summary>
        private MainWindow _mainWindow = null;
        private BackupWizard backupWizard;
        private Grid backupself;
        /// <summary>
        /// One list row; every field except bOTB is already a localized display string, and sID is
        /// the plan's registry subkey name, which the edit, run and delete handlers pass on.
        /// </summary>
        public class BackupPlan
        {
            /// <summary>
            /// True for the single plan whose name matches the value stored in the INI section
            /// OTBPlan, key Name.
            /// </summary>
            public bool bOTB { get; set; }
            public string sPlanName { get; set; }
            public string sDescription { get; set; }
            public string sLastDoTime { get; set; }
            public string sLastStatus { get; set; }
            public string sFileCount { get; set; }
            public string sFolderCount { get; set; }
            public string sFileSize { get; set; }
            public string sDestination { get; set; }
            public string sSchedule { get; set; }
            public string sScheduleTip { get; set; }
            public string sCompress { get; set; }
            public string sEncrypt { get; set; }
            public string sID { get; set; }
        }
        public List<BackupPlan> _BackupPlanData = new List<BackupPlan>();
        public List<BackupPlan> BackupPlanData
        {
            get
            {
                return _BackupPlanData;
            }
        }
        public class PlanDes
        {
        }
        public PlanDes _PlanDes;
        public CheckBox CheckBoxTest;
        public static GoogleTracker Gtracker;
        /// <summary>
        /// Settings file in the application's base directory; only the OTBPlan/Name value is read
        /// and written here.
        /// </summary>
        public RWIni RwIni = new RWIni(System.AppDomain.CurrentDomain.BaseDirectory + @"\" + "Setting.ini");
        public String IniOTBSection = @"OTBPlan";
        public String IniOTBKey = @"Name";
        /// <summary>
        /// Setting DataContext to the page lets the XAML bind to the page's own public members;
        /// Gtracker is static, so each new page replaces the shared instance.
        /// </summary>
        public BackupPg(MainWindow main)
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            this.DataContext = this;

            _mainWindow = main;
        }
        /// <summary>
        /// Rebuilds the list: each subkey's values are mapped to display strings through
        /// application resources, and the plan whose Name equals the INI value gets bOTB set. Any
        /// missing or differently typed registry value makes a cast or call throw, which ends the
        /// whole load; the exception is logged, and rows queued before it stay.
        /// </summary>
        public void LoadPlans() {
            try
            {
                BackupPlanListView.Items.Clear();
                RegistryKey reg = null;
                // CreateSubKey opens the key or creates it empty, so a first run lists nothing
                // instead of failing on a missing key.
                reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");
                foreach (var SubKeyName in reg.GetSubKeyNames())
                {
                    // Read inside the loop, so a change to the INI file made during the load is
                    // seen by later subkeys.
                    String sIniOTB = RwIni.ReadValue(IniOTBSection, IniOTBKey);
                    Boolean bOTB = false;
                    String ScheduleTip = "";
                    bOTB = false;
                    RegistryKey PlanKey = reg.OpenSubKey(SubKeyName);
                    var _PlanName = PlanKey.GetValue("Name") as String;
                    // Subkeys without a string Name value are skipped entirely and produce no row.
                    if (_PlanName != null)
                    {
                        if (_PlanName.Equals(sIniOTB)) bOTB = true;
                        var _Description = PlanKey.GetValue("Description") as String;
                        String _LastDoTime, _LastStatus;
                        // An empty LastBackupTime means the plan never ran; otherwise the stored
                        // text is appended to the localized prefix.
                        if (((string)PlanKey.GetValue("LastBackupTime")).Equals(""))
                        {
                            _LastDoTime = Application.Current.FindResource("LDidNotBackupYet") as String;
                        }
                        else
                        {
                            _LastDoTime = Application.Current.FindResource("LLastBackupOn") as String + (String)PlanKey.GetValue("LastBackupTime");
                        }
                        // Result is read as a DWORD: 1 shows completed, 2 shows failed, and 0 or
                        // any other value leaves the status blank.
                        int iLastStatus = (int)PlanKey.GetValue("Result");
                        switch (iLastStatus)
                        {
                            case 0:
                                _LastStatus = "";
                                break;
                            case 1:
                                _LastStatus = Application.Current.FindResource("LCompleted") as String;
                                break;
                            case 2:
                                _LastStatus = Application.Current.FindResource("LFailed") as String;
                                break;
                            default:
                                _LastStatus = "";
                                break;
                        }
                        String _FileCount = PlanKey.GetValue("FileCount").ToString();
                        String _FolderCount = PlanKey.GetValue("FolderCount").ToString();
                        // FileSize must be stored as a 64-bit value for the long cast; it is
                        // formatted by GetBytesReadable, so 1572864 shows as "1.5 MB".
                        String _FileSize = GetBytesReadable((long)PlanKey.GetValue("FileSize"));
                        String _Destination = PlanKey.GetValue("Destination") as String;
                        // ScheduleType 1 to 3 become daily, weekly or monthly text with
                        // ScheduleTime appended after " @ ", while 0 or an unknown value shows the
                        // none text.
                        int iSchedule = (int)PlanKey.GetValue("ScheduleType");
                        String _Schedule;
                        switch (iSchedule)
                        {
                            case 0:
                                _Schedule = Application.Current.FindResource("LNone") as String;
                                ScheduleTip = "";
                                break;
                            case 1:
                                _Schedule = Application.Current.FindResource("LEveryday") as String + " @ " + PlanKey.GetValue("ScheduleTime");
                                break;
                            case 2:
                                _Schedule = Application.Current.FindResource("LEveryWeek") as String + " (...)  @ " + PlanKey.GetValue("ScheduleTime");
                                break;
                            case 3:
                                _Schedule = Application.Current.FindResource("LEveryMonth") as String + " (...)  @ " + PlanKey.GetValue("ScheduleTime");
                                break;
                            default:
                                _Schedule = Application.Current.FindResource("LNone") as String;
                                ScheduleTip = "";
                                break;
                        }
                        String _Compress;
                        // Compress and Encrypt are DWORD flags where only exactly 1 means yes.
                        if ((int)PlanKey.GetValue("Compress") == 1)
                        {
                            _Compress = Application.Current.FindResource("LYes") as String;
                        }
                        else
                        {
                            _Compress = Application.Current.FindResource("LNo") as String;
                        }
                        String _Encrypt;
                        if ((int)PlanKey.GetValue("Encrypt") == 1)
                        {
                            _Encrypt = Application.Current.FindResource("LYes") as String;
                        }
                        else
                        {
                            _Encrypt = Application.Current.FindResource("LNo") as String;
                        }
                        // PlanKey.Name is the full registry path, so this keeps only its last
                        // segment, the subkey name used later as the plan ID.
                        String _ID = Path.GetFileNameWithoutExtension(PlanKey.Name);
                        // Rows are queued on the page's dispatcher rather than added directly;
                        // each iteration's locals are captured by its own lambda, so queued rows
                        // keep their own values.
                        Dispatcher.BeginInvoke((Action)(() =>  {
                            BackupPlanListView.Items.Add(new BackupPlan
                            {
                                bOTB = bOTB,
                                sPlanName = _PlanName,
                                sDescription = _Description,
                                sLastDoTime = _LastDoTime,
                                sLastStatus = _LastStatus,
                                sFileCount = _FileCount,
                                sFolderCount = _FolderCount,
                                sFileSize = _FileSize,
                                sDestination = _Destination,
                                sSchedule = _Schedule,
                                sScheduleTip = ScheduleTip,
                                sCompress = _Compress,
                                sEncrypt = _Encrypt,
                                sID = _ID
                            });
                        }));
                    }
                }
            } catch (Exception Ex) {
                AppLog.LogEX("Load Backup Plan Fail", Ex.ToString());
            }

        }
        /// <summary>
        /// Formats a byte count with a binary-scaled suffix: the threshold is tested on the
        /// absolute value, and the value is shifted so that one final divide by 1024 gives the
        /// unit. Example: 1536 is at least 0x400, so it is KB, and 1536 / 1024 gives "1.5 KB".
        /// </summary>
        public static string GetBytesReadable(long i)
        {
            // Get absolute value
            long absolute_i = (i < 0 ? -i : i);
            // Determine the suffix and readable value
            string suffix;
            double readable;
            // Thresholds are powers of two: 2^60 for EB, 2^50 for PB, 2^40 for TB, 2^30 for GB,
            // 2^20 for MB and 2^10 for KB.
            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
                // Each branch shifts by ten bits fewer than its threshold exponent, because the
                // final divide supplies the last ten bits, keeping the fraction.
                readable = (i >> 50);
            }
            else if (absolute_i >= 0x4000000000000) // Petabyte
            {
                suffix = "PB";
                readable = (i >> 40);
            }
            else if (absolute_i >= 0x10000000000) // Terabyte
            {
                suffix = "TB";
                readable = (i >> 30);
            }
            else if (absolute_i >= 0x40000000) // Gigabyte
            {
                suffix = "GB";
                readable = (i >> 20);
            }
            else if (absolute_i >= 0x100000) // Megabyte
            {
                suffix = "MB";
                readable = (i >> 10);
            }
            else if (absolute_i >= 0x400) // Kilobyte
            {
                suffix = "KB";
                readable = i;
            }
            else
            {
                // Values under 1024 are shown whole, so 512 becomes "512 B"; negative values keep
                // their sign through the arithmetic shifts.
                return i.ToString("0 B"); // Byte
            }
            // Divide by 1024 to get fractional value
            readable = (readable / 1024);
            // Return formatted number with suffix
            return readable.ToString("0.### ") + suffix;
        }

        /// <summary>
        /// Clears the rows when leaving; the Loaded handler refills them when the page is shown
        /// again.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.SelectUIPage(MainWindow.UIPage.HomePage);
            BackupPlanListView.Items.Clear();
        }

        private void CheckBoxLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Copies the clicked row's details into the summary text blocks; the sender is expected to
        /// be a ListViewItem whose DataContext is a BackupPlan.
        /// </summary>
        private void BackupPlanLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            object dataContext = item.DataContext;
            BackupPlan plan = (BackupPlan)dataContext;
            FileCountTB.Text = plan.sFileCount;
            FolderCountTB.Text = plan.sFolderCount;
            FileSizeTB.Text = plan.sFileSize;
            CompressTB.Text = plan.sCompress;
            EncryptTB.Text = plan.sEncrypt;
            ScheduleTB.Text = plan.sSchedule;
            DestinationTB.Text = plan.sDestination;
        }

        /// <summary>
        /// A new plan is saved by the dialog itself; a true result reloads the list, selects the
        /// first row and refreshes the main window's real-time plans.
        /// </summary>
        private void AddPlanBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupPlanWindow createplanwindow = new BackupPlanWindow();
            createplanwindow.Owner = Application.Current.MainWindow;
            createplanwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var dialogSuccessful = createplanwindow.ShowDialog();
            if (dialogSuccessful == true)
            {
                LoadPlans();
                if (BackupPlanListView.Items.Count > 0)BackupPlanListView.SelectedIndex = 0;
                _mainWindow.ReGetRealTimeBackupPlans();

            }
        }

        /// <summary>
        /// When a plan is checked, its name is stored in the INI and every other row is unflagged,
        /// keeping at most one plan flagged.
        /// </summary>
        private void OTB_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox OTBBox = (CheckBox)sender;
            BackupPlan SelectPlanBefore = (OTBBox.DataContext) as BackupPlan;
            if (OTBBox.IsChecked == true)
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, SelectPlanBefore.sPlanName);
                foreach (BackupPlan plan in BackupPlanListView.Items) {
                    if (plan != SelectPlanBefore) plan.bOTB = false;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the nearest ancestor of type
        /// T, never the child itself, or null once the root is passed.
        /// </summary>
        public static T FindParent<T>(DependencyObject child)
            where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            if (parent == null)
                return null;

            T desiredParent = parent as T;
            return (desiredParent != null) ? desiredParent : FindParent<T>(parent);
        }

        /// <summary>
        /// The event is sent before the selection is checked, so it also fires when no row is
        /// selected.
        /// </summary>
        private void BackupNowBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Backup);
            BackupPlan selectedplan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (selectedplan != null)
            {
                RegistryKey IsSyncing = null;
                // The mere existence of the Sync key blocks a backup; its values are not
                // inspected.
                IsSyncing = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
                if (IsSyncing != null)
                {
                    MessageBox.Show(Application.Current.FindResource("MSG_pleaseStopSync") as string, "Northwind Elite", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    ((App)Application.Current).Copying = true;

                    // ShowDialog blocks until the backup window closes, so Copying stays true for
                    // exactly the dialog's lifetime.
                    BackupNow BackupNowEditOperation = new BackupNow(selectedplan.sID);
                    BackupNowEditOperation.Owner = _mainWindow;
                    BackupNowEditOperation.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    BackupNowEditOperation.ShowDialog();
                    ((App)Application.Current).Copying = false;

                    // A non-null DialogResult means the dialog was closed with a result set, so
                    // the list is reloaded to show the new last-run time and status.
                    if (BackupNowEditOperation.DialogResult != null)
                    {
                        LoadPlans();
                    }
                }
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectOneJob") as string, "Northwind Elite", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs a plan by its ID without needing a selection or the sync check; posting to the
        /// dispatcher lets callers on other threads use it.
        /// </summary>
        public void ShortCutTriggerBackup(string ID)
        {
            Dispatcher.BeginInvoke((Action)(() =>  {
                ((App)Application.Current).Copying = true;

                BackupNow BackupNowEditOperation = new BackupNow(ID);
                BackupNowEditOperation.Owner = _mainWindow;
                BackupNowEditOperation.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                BackupNowEditOperation.ShowDialog();
                ((App)Application.Current).Copying = false;

                if (BackupNowEditOperation.DialogResult != null)
                {
                    LoadPlans();
                }
            }));
        }



        /// <summary>
        /// Checking stores this plan's name and unflags the others, while unchecking clears the INI
        /// value; Refresh is needed because BackupPlan raises no change notifications, so bound
        /// controls would not show the new bOTB values.
        /// </summary>
        private void OTB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox OTBBox = (CheckBox)sender;
            BackupPlan SelectPlanBefore = (OTBBox.DataContext) as BackupPlan;
            if (OTBBox.IsChecked == true)
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, SelectPlanBefore.sPlanName);
                foreach (BackupPlan plan in BackupPlanListView.Items)
                {
                    if (plan != SelectPlanBefore) plan.bOTB = false;
                }
            }
            else
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, "");
                SelectPlanBefore.bOTB = false;
            }
            BackupPlanListView.Items.Refresh();
        }

        /// <summary>
        /// Switching one plan on makes it the only flagged plan and stores its name in the INI.
        /// </summary>
        private void SwitchBtn_Checked(object sender, RoutedEventArgs e)
        {
            ToggleSwitch.HorizontalToggleSwitch CheckedSwitch =  (ToggleSwitch.HorizontalToggleSwitch)sender;
            BackupPlan SelectPlanBefore = CheckedSwitch.DataContext as BackupPlan;
            RwIni.WriteValue(IniOTBSection, IniOTBKey, SelectPlanBefore.sPlanName);
            foreach (BackupPlan plan in BackupPlanListView.Items)
            {
                if (plan == SelectPlanBefore) plan.bOTB = true;
                else plan.bOTB = false;
            }
            BackupPlanListView.Items.Refresh();
        }

        /// <summary>
        /// Switching off writes an empty name, so LoadPlans then flags no plan unless one is named
        /// with an empty string.
        /// </summary>
        private void SwitchBtn_UnChecked(object sender, RoutedEventArgs e)
        {
            ToggleSwitch.HorizontalToggleSwitch CheckedSwitch =  (ToggleSwitch.HorizontalToggleSwitch)sender;
            BackupPlan SelectPlanBefore = CheckedSwitch.DataContext as BackupPlan;
            RwIni.WriteValue(IniOTBSection, IniOTBKey, "");
            SelectPlanBefore.bOTB = false;
            BackupPlanListView.Items.Refresh();
        }

        private void BackupPg_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadPlans();
            } catch (Exception Ex) {
                AppLog.LogEX("Load Backup Plan Fail", Ex.ToString());
            }
        }

        /// <summary>
        /// The edit dialog loads the plan by ID and saves it itself; the list is reloaded on true
        /// or on a null result, and only an explicit false skips the reload.
        /// </summary>
        private void ModifyPlanBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupPlan selectedplan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (selectedplan != null)
            {
                BackupPlanWindow editplanwindow = new BackupPlanWindow();
                editplanwindow.Owner = _mainWindow;
                editplanwindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                editplanwindow.LoadBackupPlan(selectedplan.sID);
                editplanwindow.ShowDialog();

                if (editplanwindow.DialogResult == true || editplanwindow.DialogResult == null)
                {
                    LoadPlans();
                    _mainWindow.ReGetRealTimeBackupPlans();
                }
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectOneJob") as string, "Northwind Elite", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The plan's data folder, desktop shortcut and registry subkey are removed in separate try
        /// blocks, so one failure is logged and the remaining steps still run.
        /// </summary>
        private void DeletePlanBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupPlan selectedplan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (selectedplan != null)
            {
                // Delete related files
                try {
                    // The data folder sits under local application data and is named by the plan
                    // ID; it is deleted recursively.
                    String backuplist = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"GarnoVia", selectedplan.sID );
                    if (System.IO.Directory.Exists(backuplist))
                    {
                        System.IO.Directory.Delete(backuplist, true);
                    }
                }
                catch (Exception Ex)
                {
                    AppLog.LogEX("Delete Backup Plan Infos Fail", Ex.ToString());
                }
                try
                {
                    // The shortcut is looked up by the plan's display name, not its ID, so it is
                    // found only if it was saved under the current name.
                    String Link = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" + selectedplan.sPlanName + ".lnk";
                    if (System.IO.File.Exists(Link))
                    {
                        System.IO.File.Delete(Link);
                    }
                }
                catch (Exception Ex)
                {
                    AppLog.LogEX("Delete Backup task shortcut Fail", Ex.ToString());
                }
                try
                {
                    // Opened writable so DeleteSubKey can remove the plan; DeleteSubKey throws if
                    // the plan key still has subkeys, and that error is logged like the others.
                    RegistryKey Current_User = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan", true);
                    Current_User.DeleteSubKey(selectedplan.sID);
                }
                catch (Exception Ex)
                {
                    AppLog.LogEX("Delete Backup task Registry Fail", Ex.ToString());
                }
                LoadPlans();
                _mainWindow.ReGetRealTimeBackupPlans();
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectOneJob") as string, "Northwind Elite", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

}
