/*
 * Lists the machine's drives, auto-selects an external drive that holds a .EliteMeta folder, and
 * shows the backup plans described by the ini files under that drive's .EliteMeta\Info folder, so
 * one can be restored or deleted. Selecting a drive sets s_CurrentDrive, which the later steps use
 * to build their paths: the plan list, the detail panel, the existence check, the restore dialog
 * and the delete worker. Deletion runs on a separate thread and hands the list reload back to the
 * UI thread through the Dispatcher. A check box on a plan row records one chosen plan name in
 * Setting.ini beside the executable and clears the flag on the other rows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Threading;
namespace win_elite_csharp
{
    /// <summary>
    /// RestorePg.xaml 的互動邏輯
    /// </summary>
    public partial class RestorePg : Page
    {
        #region Var
        /// <summary>
        /// Wraps one drive root name, as returned by DriveInfo.Name (for example "F:\"), so it can
        /// be an item of DriveListBox.
        /// </summary>
        public class DiskDrive
        {
                public string str_Drive { get; set; }
        }
        /// <summary>
        /// One row of BackupPlanListView, holding display-ready strings built from a plan's ini
        /// file. The properties are plain auto-properties with no change notification, so a changed
        /// bOTB only shows after the list is refreshed.
        /// </summary>
        public class BackupPlan
        {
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
        /// <summary>
        /// Used for the external drive list that auto-selection matches against, as the owner of
        /// the restore dialog, and for navigating back home.
        /// </summary>
        private MainWindow _mainWindow;

        public List<BackupPlan> BackupPlanData
        {
            get { return _BackupPlanData; }
        }

        public List<BackupPlan> _BackupPlanData = new List<BackupPlan>();

        /// <summary>
        /// Section name read from every plan ini file under .EliteMeta\Info.
        /// </summary>
        public const string INI_SECTION = "Task Info";
        /// <summary>
        /// Application settings file beside the executable; it holds the chosen plan name under
        /// IniOTBSection and IniOTBKey.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + @"\Setting.ini");
        public string IniOTBSection = "OTBPlan";
        public string IniOTBKey = "Name";
        public CheckBox CheckBoxTest;
        /// <summary>
        /// Root of the selected drive, e.g. "F:\". It is empty until a drive is selected, and it is
        /// kept unchanged when the selection is cleared.
        /// </summary>
        public string s_CurrentDrive = string.Empty;
        public static GoogleTracker Gtracker;
        #endregion Var


        #region Events

        /// <summary>
        /// Sets DataContext to the page itself so bindings in the markup resolve against its public
        /// members.
        /// </summary>
        public RestorePg(MainWindow main)
        {
            InitializeComponent();
            // Gtracker is static, so every new page replaces the tracker that all instances share.
            Gtracker = new GoogleTracker("UA-00000000-0");
            this.DataContext = this;
            _mainWindow = main;
         
        }

        #region DriveListUI


        /// <summary>
        /// Appends one item per logical drive, whether it is ready or not. It does not clear the
        /// list, so callers clear DriveListBox first or drives would be listed twice.
        /// </summary>
        private void LoadDriveList()
        {
            DriveInfo[] drivesinfo = DriveInfo.GetDrives();
            foreach (DriveInfo item in drivesinfo)
            {
                DriveListBox.Items.Add(new DiskDrive
                {
                    str_Drive = item.Name
                });
            }
            AutoSelectExternalDrive();
        }

        /// <summary>
        /// Selects the first listed drive that both appears in the main window's external drive
        /// list and contains a .EliteMeta folder; if none matches, the selection is left as it is.
        /// The string comparison is exact and case-sensitive, so the external list entries must
        /// have the same "X:\" form as DriveInfo.Name. Setting SelectedIndex changes the selection,
        /// which is what SelectDrive_Change responds to by loading that drive's plans.
        /// </summary>
        private void AutoSelectExternalDrive()
        {
            if (_mainWindow.ExternalHDDList.Count > 0)
            {
                for (int i = 0; i < DriveListBox.Items.Count; i++)
                {
                    DiskDrive item = (DiskDrive)DriveListBox.Items[i];
                    for (int j = 0; j < _mainWindow.ExternalHDDList.Count; j++)
                    {
                        // The drive name already ends with a separator, so "F:\" + ".EliteMeta"
                        // gives "F:\.EliteMeta".
                        if (item.str_Drive.Equals(_mainWindow.ExternalHDDList[j]) && Directory.Exists(item.str_Drive +@".EliteMeta"))
                        {
                            DriveListBox.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null selection occurs when the list is cleared before a rescan. Returning early keeps
        /// the previous s_CurrentDrive and plan list.
        /// </summary>
        private void SelectDrive_Change(object sender, SelectionChangedEventArgs e)
        {
            DiskDrive item = DriveListBox.SelectedItem as DiskDrive;
            if (item == null)
            {
                return;
            }
            s_CurrentDrive = item.str_Drive;
            LoadDrivePlanList();
        }


        private void LoadPlans()
        {
            try
            {
                BackupPlanListView.Items.Clear();
                RegistryKey PlanKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");
                foreach (string SubKeyName in PlanKey.GetSubKeyNames())
                {
                    string Description, LastDoTime, LastStatus, FileCount, FolderCount, FileSize, Destination, Schedule, Compress, Encrypt, ID;
                    string OTBPlanName = RwIni.ReadValue(IniOTBSection, IniOTBKey);
                    bool OTB = false;
                    string ScheduleTip = "";
                    RegistryKey SubKey = PlanKey.OpenSubKey(SubKeyName);
                    string PlanName = SubKey.GetValue("Name") as string;
                    if (PlanName != null)
                    {
                        if (PlanName.Equals(OTBPlanName) == true)
                        {
                            OTB = true;
                        }
                        Description = SubKey.GetValue("Description") as string;
                        if ((SubKey.GetValue("LastBackupTime") as string).Equals(""))
                        {
                            LastDoTime = (string)Application.Current.FindResource(@"LDidNotBackupYet");
                        }
                        else
                        {
                            LastDoTime = (string)Application.Current.FindResource(@"LLastBackupOn") + SubKey.GetValue("LastBackupTime");
                        }
                        int Result = (int)SubKey.GetValue("Result");
                        switch (Result)
                        {
                            case 0:
                                LastStatus = "";
                                break;
                            case 1:
                                LastStatus = (string)Application.Current.FindResource(@"LCompleted");
                                break;
                            case 2:
                                LastStatus = (string)Application.Current.FindResource(@"LFailed");
                                break;
                            default:
                                LastStatus = "";
                                break;
                        }
                        FileCount = SubKey.GetValue("FileCount").ToString();
                        FolderCount = SubKey.GetValue("FolderCount").ToString();
                        FileSize = GetBytesReadable((long)SubKey.GetValue("FileSize"));
                        Destination = SubKey.GetValue("Destination") as string;
                        int ScheduleType = (int)SubKey.GetValue("ScheduleType");
                        object ScheduleDayOfWeek = SubKey.GetValue("ScheduleDayOfWeek");
                        object ScheduleDayOfMonth = SubKey.GetValue("ScheduleDayOfMonth");
                        switch (ScheduleType)
                        {
                            case 0:
                                Schedule = (string)Application.Current.FindResource(@"LNone");
                                ScheduleTip = "";
                                break;
                            case 1:
                                Schedule = (string)Application.Current.FindResource(@"LEveryday") + " @ " + SubKey.GetValue("ScheduleTime");
                                break;
                            case 2:
                                Schedule = (string)Application.Current.FindResource(@"LEveryWeek") + " (...)  @ " + SubKey.GetValue("ScheduleTime");
                                break;
                            case 3:
                                Schedule = (string)Application.Current.FindResource(@"LEveryMonth") + " (...)  @ " + SubKey.GetValue("ScheduleTime");
                                break;
                            default:
                                Schedule = (string)Application.Current.FindResource(@"LNone");
                                ScheduleTip = "";
                                break;
                        }
                        if ((int)SubKey.GetValue("Compress") == 1)
                        {
                            Compress = (string)Application.Current.FindResource(@"LYes");
                        }
                        else
                        {
                            Compress = (string)Application.Current.FindResource(@"LNo");
                        }
                        if ((int)SubKey.GetValue("Encrypt") == 1)
                        {
                            Encrypt = (string)Application.Current.FindResource(@"LYes");
                        }
                        else
                        {
                            Encrypt = (string)Application.Current.FindResource(@"LNo");
                        }
                        ID = System.IO.Path.GetFileNameWithoutExtension(SubKey.Name);
                        this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            BackupPlanListView.Items.Add(new BackupPlan
                            {
                                bOTB = OTB,
                                sPlanName = PlanName,
                                sDescription = Description,
                                sLastDoTime = LastDoTime,
                                sLastStatus = LastStatus,
                                sFileCount = FileCount,
                                sFolderCount = FolderCount,
                                sFileSize = FileSize,
                                sDestination = Destination,
                                sSchedule = Schedule,
                                sScheduleTip = ScheduleTip,
                                sCompress = Compress,
                                sEncrypt = Encrypt,
                                sID = ID
                            });
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Restore Page Load BackupPlans Error", ex.ToString());
            }
        }


        /// <summary>
        /// Rebuilds the plan list from every *.ini file directly in &lt;drive&gt;\.EliteMeta\Info,
        /// one row per file whose Name value is not null. The whole loop sits inside one try, so a
        /// missing Info folder, or a value that Convert cannot parse in any file, ends the scan and
        /// logs the exception, leaving only the rows queued before it.
        /// </summary>
        private void LoadDrivePlanList()
        {
            try
            {
                BackupPlanListView.Items.Clear();
                string path = System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta\\Info");
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                int Result;
                foreach (FileInfo file in directoryInfo.GetFiles("*.ini"))
                {
                    // This local shadows the RwIni field. The chosen plan name is read through
                    // this.RwIni from Setting.ini, not from the plan file.
                    RWIni RwIni = new RWIni(file.FullName);
                    string PlanName, Description, LastDoTime, LastStatus, FileCount, FolderCount, FileSize, Destination, Schedule, ScheduleTip, Compress, Encrypt, ID;
                    string OTBPlanName = this.RwIni.ReadValue(IniOTBSection, IniOTBKey);
                    bool OTB = false;
                    ScheduleTip = "";
                    PlanName = RwIni.ReadValue(INI_SECTION, "Name");
                    if (PlanName != null)
                    {
                        if (PlanName.Equals(OTBPlanName) == true)
                        {
                            OTB = true;
                        }
                        Description = RwIni.ReadValue(INI_SECTION, "Description");
                        // An empty LastBackupTime shows the "not backed up yet" text. Otherwise
                        // the localized prefix is joined directly to the stored time text.
                        if (RwIni.ReadValue(INI_SECTION, "LastBackupTime").Equals(""))
                        {
                            LastDoTime = (string)Application.Current.FindResource(@"LDidNotBackupYet");
                        }
                        else
                        {
                            LastDoTime = (string)Application.Current.FindResource(@"LLastBackupOn") + RwIni.ReadValue(INI_SECTION, "LastBackupTime");
                        }
                        // Result codes: 1 shows the completed text, 2 shows the failed text, and 0
                        // or any other number gives an empty status.
                        Result = Convert.ToInt32(RwIni.ReadValue(INI_SECTION, "Result"));
                        switch (Result)
                        {
                            case 0:
                                LastStatus = "";
                                break;
                            case 1:
                                LastStatus = (string)Application.Current.FindResource(@"LCompleted");
                                break;
                            case 2:
                                LastStatus = (string)Application.Current.FindResource(@"LFailed");
                                break;
                            default:
                                LastStatus = "";
                                break;
                        }
                        FileCount = RwIni.ReadValue(INI_SECTION, "FileCount");
                        FolderCount = RwIni.ReadValue(INI_SECTION, "FolderCount");
                        // FileSize is stored as a byte count; for example "1536" becomes "1.5 KB"
                        // through GetBytesReadable.
                        FileSize = GetBytesReadable(Convert.ToInt64(RwIni.ReadValue(INI_SECTION, "FileSize")));
                        Destination = RwIni.ReadValue(INI_SECTION, "Destination");
                        int ScheduleType = Convert.ToInt32(RwIni.ReadValue(INI_SECTION, "ScheduleType"));
                        string ScheduleDayOfWeek = RwIni.ReadValue(INI_SECTION, "ScheduleDayOfWeek");
                        string ScheduleDayOfMonth = RwIni.ReadValue(INI_SECTION, "ScheduleDayOfMonth");
                        // ScheduleType 1, 2 and 3 give daily, weekly and monthly text, followed by
                        // " @ " and ScheduleTime. Type 0 and any unknown type show the "none"
                        // text.
                        switch (ScheduleType)
                        {
                            case 0:
                                Schedule = (string)Application.Current.FindResource(@"LNone");
                                ScheduleTip = "";
                                break;
                            case 1:
                                Schedule = (string)Application.Current.FindResource(@"LEveryday") + " @ " + RwIni.ReadValue(INI_SECTION, "ScheduleTime");
                                break;
                            case 2:
                                Schedule = (string)Application.Current.FindResource(@"LEveryWeek") + " (...)  @ " + RwIni.ReadValue(INI_SECTION, "ScheduleTime");
                                break;
                            case 3:
                                Schedule = (string)Application.Current.FindResource(@"LEveryMonth") + " (...)  @ " + RwIni.ReadValue(INI_SECTION, "ScheduleTime");
                                break;
                            default:
                                Schedule = (string)Application.Current.FindResource(@"LNone");
                                ScheduleTip = "";
                                break;
                        }
                        // Only the value 1 counts as yes; 0 or any other number shows no. Encrypt
                        // below follows the same rule.
                        if (Convert.ToInt32(RwIni.ReadValue(INI_SECTION, "Compress")) == 1)
                        {
                            Compress = (string)Application.Current.FindResource(@"LYes");
                        }
                        else
                        {
                            Compress = (string)Application.Current.FindResource(@"LNo");
                        }
                        if (Convert.ToInt32(RwIni.ReadValue(INI_SECTION, "Encrypt")) == 1)
                        {
                            Encrypt = (string)Application.Current.FindResource(@"LYes");
                        }
                        else
                        {
                            Encrypt = (string)Application.Current.FindResource(@"LNo");
                        }
                        // ID names both the data folder .EliteMeta\Data\<ID> and the info file
                        // <ID>.ini, which restore and delete use.
                        ID = RwIni.ReadValue(INI_SECTION, "ID");
                        // The add is queued on the page's dispatcher, so when this method runs on
                        // the UI thread the rows appear after it returns. The lambda captures
                        // locals declared inside the loop body, so each queued row keeps its own
                        // file's values.
                        this.Dispatcher.BeginInvoke(



                        new Action(() =>
                        {
                            BackupPlanListView.Items.Add(new BackupPlan
                            {
                                bOTB = OTB,
                                sPlanName = PlanName,
                                sDescription = Description,
                                sLastDoTime = LastDoTime,
                                sLastStatus = LastStatus,
                                sFileCount = FileCount,
                                sFolderCount = FolderCount,
                                sFileSize = FileSize,
                                sDestination = Destination,
                                sSchedule = Schedule,
                                sScheduleTip = ScheduleTip,
                                sCompress = Compress,
                                sEncrypt = Encrypt,
                                sID = ID
                            });
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Restore Page Load BackupPlans Error", ex.ToString());
            }
        }


        /// <summary>
        /// Formats a byte count with binary units. Each branch shifts the value into units of
        /// 1/1024 of the chosen suffix, then divides by 1024 and prints up to three decimals. For
        /// example, 5,242,880 is at least 0x100000, so the MB branch gives 5,242,880 &gt;&gt; 10 =
        /// 5120, then 5120 / 1024 = 5, and the text is "5 MB". Values below 1024 print as whole
        /// bytes, e.g. "500 B".
        /// </summary>
        public static string GetBytesReadable(long i)
        {
            // The thresholds test the magnitude, while the shifts use the signed value, so
            // negative counts keep their minus sign.
            long absolute_i = (i < 0 ? -i : i);
            string suffix;
            double readable;
            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
                // The shift drops the low bits before dividing, so the result is truncated to
                // 1/1024 of a unit before the three-decimal rounding.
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
                return i.ToString("0 B"); // Byte
            }
            // KB example: 1536 / 1024 = 1.5, formatted as "1.5 KB". The trailing space in the
            // format string separates the number from the suffix.
            readable = (readable / 1024);

            return readable.ToString("0.### ") + suffix;
        }

        #endregion DriveListUI

        #region BackupPlanUI


        /// <summary>
        /// The plan list is cleared on leaving the page. The drive list is rebuilt by
        /// RestorePgLoaded when the page loads again.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.SelectUIPage(MainWindow.UIPage.HomePage);
            BackupPlanListView.Items.Clear();
        }

        /// <summary>
        /// Copies the clicked row's values into the detail text blocks. The sender must be a
        /// ListViewItem whose DataContext is a BackupPlan.
        /// </summary>
        private void BackupPlanLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            object itemdata = item.DataContext;
            BackupPlan data = (BackupPlan)itemdata;

            FileCountTB.Text = data.sFileCount;
            FolderCountTB.Text = data.sFolderCount;
            FileSizeTB.Text = data.sFileSize;
            CompressTB.Text = data.sCompress;
            EncryptTB.Text = data.sEncrypt;
            ScheduleTB.Text = data.sSchedule;
            // The first three characters of the stored destination (a drive root such as "E:\")
            // are replaced by the selected drive, so "E:\Backups" on drive "F:\" shows as
            // "F:\Backups". Remove throws if the destination is shorter than three characters.
            DestinationTB.Text = s_CurrentDrive + data.sDestination.Remove(0, 3);
        }




        /// <summary>
        /// When the box is checked, stores this row's plan name as the chosen one and clears the
        /// flag on every other row. Unchecking changes nothing here, and the list is not refreshed.
        /// </summary>
        private void OTB_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox t = (CheckBox)sender;
            BackupPlan data = t.DataContext as BackupPlan;
            if (t.IsChecked == true)
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, data.sPlanName);
                foreach (BackupPlan i in BackupPlanListView.Items)
                {
                    if (i != data)
                    {
                        i.bOTB = false;
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from child and returns the nearest ancestor of type T. It
        /// returns null when the root is reached without a match.
        /// </summary>
        public static T FindParent<T>(DependencyObject child)
       where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

        /// <summary>
        /// Restore is refused while the Sync registry key exists at all, whatever its contents. The
        /// Copying flag is set before the existence check. It is reset after the dialog closes,
        /// or when no backup files are found.
        /// </summary>
        private void RestoreNowBtn_Click(object sender, RoutedEventArgs e)
        {
            // The tracking event is sent on every click, before any of the checks below can refuse
            // the restore.
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Restore, null, null);
            RegistryKey R_Key = null;
            R_Key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
            if (R_Key != null)
            {
                MessageBox.Show(Application.Current.FindResource("MSG_pleaseStopSync") as string, "Backup Utility",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // SelectedItem is null when no row is selected, which leads to the prompt at the end.
            BackupPlan Plan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (Plan != null)
            {
                ((App)Application.Current).Copying = true;
                if (CheckIDBackupExist(Plan.sID) == true)
                {


                    // ShowDialog blocks until the restore window closes, so the Copying flag stays
                    // set for the whole restore.
                    RestorePlanWindow rp = new RestorePlanWindow(Plan.sID, s_CurrentDrive);
                    rp.Owner = _mainWindow;
                    rp.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    rp.ShowDialog();
                    ((App)Application.Current).Copying = false;
                }
                else
                {
                    ((App)Application.Current).Copying = false;
                    MessageBox.Show(Application.Current.FindResource("MSG_CannotFindBackupFiles") as string, "Backup Utility",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectABackupCopy") as string, "Backup Utility",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns true only when path resolves to something strictly below basePath. Both paths
        /// are made absolute first, so ".." segments are resolved before comparing. The base gets
        /// exactly one trailing separator, so a sibling such as "Data2" does not match "Data", and
        /// the length test rejects the base itself. Example: base "F:\.EliteMeta\Data" with path
        /// "F:\.EliteMeta\Data\..\Info" resolves to "F:\.EliteMeta\Info", which fails the prefix
        /// test. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            string root = System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }

        /// <summary>
        /// A backup counts as present only when &lt;drive&gt;\.EliteMeta\Data\&lt;ID&gt; exists and
        /// holds at least one *.ini file directly inside it. Subfolders are not searched.
        /// </summary>
        private bool CheckIDBackupExist(string ID)
        {
            string path = System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta", "Data", ID);
            if (!Directory.Exists(path))
            {
                return false;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            if (directoryInfo.GetFiles("*.ini").Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checking stores this row's plan name in Setting.ini and clears the flag on every other
        /// row. Unchecking writes an empty name and clears this row. The refresh at the end is
        /// needed because BackupPlan raises no change notification.
        /// </summary>
        private void OTB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox t = (CheckBox)sender;
            BackupPlan data = t.DataContext as BackupPlan;
            if (t.IsChecked == true)
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, data.sPlanName);
                foreach (BackupPlan i in BackupPlanListView.Items)
                {
                    if (i != data)
                    {
                        i.bOTB = false;
                    }
                }
            }
            else
            {
                RwIni.WriteValue(IniOTBSection, IniOTBKey, "");
                data.bOTB = false;

            }
            BackupPlanListView.Items.Refresh();
        }

        #endregion BackupPlanUI


        #endregion Events

        #region Page

        /// <summary>
        /// Loaded can fire again each time the page is shown, so the list is cleared before
        /// LoadDriveList appends drives.
        /// </summary>
        private void RestorePgLoaded(object sender, RoutedEventArgs e)
        {
            DriveListBox.Items.Clear();
            LoadDriveList();
        }

        private void BackupPg_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion Page

        /// <summary>
        /// Rescans the drives. Clearing the list also clears the selection, which leaves
        /// s_CurrentDrive unchanged until a new drive is selected.
        /// </summary>
        private void ReScanDrive_Click(object sender, RoutedEventArgs e)
        {
            DriveListBox.Items.Clear();
            LoadDriveList();
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupPlan Plan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (Plan != null)
            {
                // The delete runs on a new foreground thread, so the process stays alive until it
                // finishes. That thread turns the busy indicator off again through the Dispatcher.
                Thread thread = new Thread(() => DeleteBackupThread(Plan));
                thread.Start();

                LoadingIndicator.IsBusy = true;
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectABackupCopy") as string, "Backup Utility",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It deletes the plan's data folder, its info file and the
        /// backed-up folder named after the plan, each only when IsInsideFolder confirms it lies
        /// below the expected base and it exists. Exceptions in these deletes are swallowed, and
        /// the plan list is reloaded on the UI thread whether or not they succeeded.
        /// </summary>
        private void DeleteBackupThread(BackupPlan PlanInfo)
        {
            if (CheckIDBackupExist(PlanInfo.sID) == true)
            {
                // An exception in any one delete skips the deletes after it, but the reload below
                // still runs.
                try
                {
                    string path = System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta", "Data", PlanInfo.sID);
                    if (IsInsideFolder(System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta", "Data"), path) && Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    path = System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta", "Info", PlanInfo.sID + ".ini");
                    if (IsInsideFolder(System.IO.Path.Combine(s_CurrentDrive, ".EliteMeta", "Info"), path) && File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    string SrcPath = string.Empty;

                    // A three-character destination is a bare drive root such as "E:\", so the
                    // plan folder sits at the top of the selected drive, e.g. "F:\Docs". Otherwise
                    // the root is swapped as in the detail panel: drive "F:\", destination
                    // "E:\Backups" and plan "Docs" give "F:\Backups\Docs".
                    if (PlanInfo.sDestination.Length == 3)
                    {
                        SrcPath = s_CurrentDrive + PlanInfo.sPlanName;
                    }
                    else
                    {
                        SrcPath = s_CurrentDrive + PlanInfo.sDestination.Remove(0, 3) + @"\" + PlanInfo.sPlanName;

                    }

                    if (IsInsideFolder(s_CurrentDrive, SrcPath) && Directory.Exists(SrcPath))
                    {
                        Directory.Delete(SrcPath, true);
                    }
                }
                catch { }
                // The reload goes through the Dispatcher because LoadDrivePlanList and the
                // indicator touch UI elements, while this method runs on the worker thread.
                this.Dispatcher.BeginInvoke(
                   new Action(() =>
                   {
                       LoadDrivePlanList();
                       LoadingIndicator.IsBusy = false;
                   }));
            }
            else
            {
                MessageBox.Show(Application.Current.FindResource("MSG_CannotFindBackupFiles") as string, "Backup Utility",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                // When no backup data was found, only the busy indicator is cleared on the UI
                // thread, and the list is left unchanged.
                this.Dispatcher.BeginInvoke(
                   new Action(() =>
                   {
                       LoadingIndicator.IsBusy = false;
                   }));
            }
        }
    }
}
