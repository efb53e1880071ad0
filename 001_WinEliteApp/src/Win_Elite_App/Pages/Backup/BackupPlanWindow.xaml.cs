using Common;
using Microsoft.AppCenter.Crashes;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Win_Elite_App.Resources;
using Xceed.Wpf.Toolkit;

namespace Win_Elite_App.Pages.Backup
{
    /// <summary>
    /// BackupPlanWindow.xaml 的互動邏輯
    /// </summary>
    public partial class BackupPlanWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// True once the name box holds a real name rather than the placeholder prompt;
        /// BTNNext_Click refuses to continue while it is false. TextBoxFocused sets it on the first
        /// focus of PlanNameTB, and LoadBackupPlan sets it directly.
        /// </summary>
        public bool b_PlanNameClicked;

        public bool b_PlanDesClicked;

        /// <summary>
        /// Totals are filled by ThreadCalculate on its worker thread and written to the plan as
        /// FileCount, FolderCount and FileSize; LoadBackupPlan restores them from the registry.
        /// </summary>
        public int i_fileCount;

        public int i_folderCount;

        public long l_filesize;

        /// <summary>
        /// Each source path followed by Environment.NewLine, e.g. "C:\Docs\r\nD:\a.txt\r\n"; it is
        /// stored as the plan's Source value and split on "\r\n" by LoadBackupPlan. ThreadCalculate
        /// only appends to it, so handlers that remove items must clear it first.
        /// </summary>
        public string SourceFilestring = string.Empty;

        /// <summary>
        /// The most recent counting thread, kept so CalculateCountAndSize can abort it before
        /// starting another.
        /// </summary>
        public Thread previous_thread;

        private AdvancedWindow advanceWindow;

        /// <summary>
        /// Names of all stored plans, read once in the constructor and including the plan being
        /// edited; BTNNext_Click checks new names against it.
        /// </summary>
        public List<string> PlanNames = new List<string>();

        /// <summary>
        /// Zero means the plan has no ID yet, and WriteBackupPlanToReg then draws a random one.
        /// LoadBackupPlan parses it from the subkey name.
        /// </summary>
        public int PlanID;

        /// <summary>
        /// Drive values of optical drives, filled by the WMI query that the constructor runs on a
        /// background thread; CheckODD reads whatever has arrived so far.
        /// </summary>
        private List<string> lstr_CDROM = new List<string>();

        /// <summary>
        /// Empty for a new plan and the stored name when editing. It turns off the duplicate-name
        /// check and selects the log message and the history reset in WriteBackupPlanToReg.
        /// </summary>
        public string current_planName = string.Empty;

        /// <summary>
        /// Free bytes on the destination's drive, shown on SelectDestBtn after each destination
        /// change.
        /// </summary>
        private long lDiskCapacity;

        public List<ToggleButton> MonthBtnList;

        public static GoogleTracker Gtracker;

        public static GoogleTracker_GA4 GA4tracker;

        /// <summary>
        /// Set by GetFiles and ThreadCalculate whenever a walk hits an error; nothing shown here
        /// resets it between counts.
        /// </summary>
        private bool b_NoAccess;

        /// <summary>
        /// Analytics parameters collected while WriteBackupPlanToReg runs and sent as one
        /// GA4tracker event at its end; each key is added with Add.
        /// </summary>
        private Dictionary<string, string> parameters = new Dictionary<string, string>();

        /// <summary>
        /// The ID string last passed to LoadBackupPlan, left empty for a new plan;
        /// AdvancedBtn_Click reloads the advanced settings from it.
        /// </summary>
        private string IDPass = "";

        private List<string> ExternalHDDList = new List<string>();

        private List<string> drivelist = new List<string>();

        /// <summary>
        /// Holds exception messages rather than paths, each at most once; GetFiles adds them, and
        /// ThreadCalculate logs them when b_NoAccess is set.
        /// </summary>
        public List<string> ErrorPaths = new List<string>();

        /// <summary>
        /// Each entry is matched as a case-insensitive substring anywhere in a full path, so
        /// "MSOCache" excludes "D:\Work\MSOCache\x.cab" and "recycler" also excludes
        /// "D:\myrecycler\a.txt". The entries built from the system root give values such as
        /// "C:\Temp", which also match "C:\TempFiles".
        /// </summary>
        public static List<string> ExcludedFiles = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "$recycle.bin",
            "\\AppData\\Roaming\\Microsoft\\Windows",
            "\\Microsoft\\Diagnosis",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\Windows\\Caches",
            "config.msi",
            "MSOCache",
            "ntuser.dat",
            "ntuser.ini",
            "RecycleBin",
            "recycler",
            Path.GetPathRoot(Environment.SystemDirectory) + "Drivers",
            Path.GetPathRoot(Environment.SystemDirectory) + "Temp",
            "System Volume Information",
            Path.GetPathRoot(Environment.SystemDirectory) + "Documents and Settings",
            Path.GetPathRoot(Environment.SystemDirectory) + "PerfLogs",
            Path.GetPathRoot(Environment.SystemDirectory) + "Recovery"
        };

        /// <summary>
        /// The schedule types in the order of AdvancedWindow's combo (and of the stored ScheduleType).
        /// </summary>
        public enum ScheduleTypeSelectItem
        {
            /// <summary>
            /// Stored as 0. WriteBackupPlanToReg writes the combo's SelectedIndex as ScheduleType,
            /// so these values must keep this order.
            /// </summary>
            Manual,
            Daily,
            Weekly,
            Monthly
        }

        /// <summary>
        /// Matched as a substring of the extension, so ".tmp" also excludes ".tmpx" and ".temp"
        /// also excludes ".tempfile".
        /// </summary>
        public static List<string> ExcludedExtensions = new List<string> { ".tmp", ".ds_store", ".temp" };

        /// <summary>
        /// Matched with a case-insensitive EndsWith on the full path, so "thumbs.db" also excludes
        /// "oldthumbs.db".
        /// </summary>
        public static List<string> ExcludedEnds = new List<string> { "desktop.ini", "hiberfil.sys", "pagefile.sys", "thumbs.db", "swapfile.sys", "NTUSER.DAT", "ntuser.dat.LOG1", "ntuser.dat.LOG2" };

        public BackupPlanWindow()
        {
            // The trackers and the advanced window are created before any plan is loaded, because
            // LoadBackupPlan calls into advanceWindow.
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            GA4tracker = new GoogleTracker_GA4();
            InitialAdvancedWindow();
            GetPlanNames();
            // The optical-drive query runs off the UI thread so a slow WMI call does not delay the
            // window; it fills lstr_CDROM through the ref parameter.
            Thread thread = new Thread(delegate ()
            {
                Get_WMI_Info("SELECT * FROM Win32_CDROMDrive", "Drive", ref lstr_CDROM);
            });
            thread.Start();
            // For an initial task, the name box shows a prompt, adding files stays disabled until
            // PlanNameTB_TextChanged sees text, and the destination is preset.
            if (global_var.b_InitialTask)
            {
                PlanNameTB.Text = Win_Elite_App.Resources.Resources.EnterTask;
                AddFilesImageButton.IsEnabled = false;
                LoadDriveList();
            }
        }

        /// <summary>
        /// Takes the first entry of global_var.DeviceDiskList whose third field contains a colon as
        /// a fixed destination, then locks the destination and forces an immediate backup.
        /// </summary>
        private void LoadDriveList()
        {
            DriveInfo.GetDrives();
            foreach (string[] deviceDisk in global_var.DeviceDiskList)
            {
                string text = deviceDisk[2];
                if (text.Contains(":"))
                {
                    // Keeps the characters at positions 2 and 3 and adds a backslash, so a field
                    // whose third and fourth characters are "E:" gives "E:\", and DriveInfo then
                    // gets "E".
                    DestTB.Text = text.Substring(2, 2) + "\\";
                    DriveInfo driveInfo = new DriveInfo(DestTB.Text.Substring(0, 1));
                    // Free space is shown only when the drive is ready; otherwise the button keeps
                    // its earlier text.
                    if (driveInfo.IsReady)
                    {
                        lDiskCapacity = driveInfo.AvailableFreeSpace;
                        string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                        SelectDestBtn.Content = Win_Elite_App.Resources.Resources.LDestination + " (" + bytesReadable + ")";
                    }
                    SelectDestImageButton.Visibility = Visibility.Collapsed;
                    SelectDestBtn.IsEnabled = false;
                    break;
                }
            }
            SelectDestImageButton.IsEnabled = false;
            ImmediateBTN.IsChecked = true;
            // Immediate, Advanced and Next stay disabled until AddFolderBtn_Click enables them
            // after sources are picked.
            ControlEnable(bcontrol: false);
            BTNNext.IsEnabled = false;
        }

        /// <summary>
        /// Switches the two controls that depend on having sources; LoadDriveList,
        /// AddFolderBtn_Click and SelectDestBtn_Click call it.
        /// </summary>
        private void ControlEnable(bool bcontrol)
        {
            ImmediateBTN.IsEnabled = bcontrol;
            AdvancedBtn.IsEnabled = bcontrol;
        }

        /// <summary>
        /// Builds a new AdvancedWindow that is owned by the main window and points back at this
        /// one. AdvancedBtn_Click calls this again on each opening, so every opening starts from
        /// the stored plan rather than from the last dialog's controls.
        /// </summary>
        public void InitialAdvancedWindow()
        {
            advanceWindow = new AdvancedWindow();
            advanceWindow.Owner = Application.Current.MainWindow;
            advanceWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            advanceWindow.ParentWindow = this;
        }

        /// <summary>
        /// Fills the dialog from a stored plan's subkey, reading the values that
        /// WriteBackupPlanToReg writes.
        /// </summary>
        public void LoadBackupPlan(string ID)
        {
            IDPass = ID;
            Microsoft.Win32.RegistryKey registryKey = null;
            // A non-numeric ID leaves PlanID at 0, so WriteBackupPlanToReg saves the plan under a
            // new random ID.
            int.TryParse(ID, out PlanID);
            registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + ID);
            PlanNameTB.Text = string.Empty;
            PlanNameTB.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            // The stored name is real text, so the placeholder handler is detached and the flag is
            // set here; otherwise the first focus would wipe the name and Next would refuse it.
            PlanNameTB.GotFocus -= TextBoxFocused;
            b_PlanNameClicked = true;
            PlanNameTB.Text = registryKey.GetValue("Name") as string;
            current_planName = registryKey.GetValue("Name") as string;
            // Source holds one path per line, and RemoveEmptyEntries drops the empty entry left by
            // the trailing newline.
            string[] array = (registryKey.GetValue("Source") as string).Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            BackupItemListView.Items.Clear();
            string[] array2 = array;
            foreach (string text in array2)
            {
                BackupItem newItem = new BackupItem
                {
                    str_FileName = text
                };
                BackupItemListView.Items.Add(newItem);
            }
            // An empty Destination shows the pick-destination prompt instead of the free space.
            DestTB.Text = registryKey.GetValue("Destination") as string;
            if (DestTB.Text.Equals(""))
            {
                SelectDestImageButton.Visibility = Visibility.Visible;
            }
            else
            {
                // The first character of the destination is used as its drive letter, e.g.
                // "E:\Backups" gives "E".
                DriveInfo driveInfo = new DriveInfo(DestTB.Text.Substring(0, 1));
                if (driveInfo.IsReady)
                {
                    lDiskCapacity = driveInfo.AvailableFreeSpace;
                    string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                    SelectDestBtn.Content = Win_Elite_App.Resources.Resources.LDestination + " (" + bytesReadable + ")";
                }
                SelectDestImageButton.Visibility = Visibility.Collapsed;
            }
            if (BackupItemListView.Items.Count == 0)
            {
                AddFilesImageButton.Visibility = Visibility.Visible;
            }
            else
            {
                AddFilesImageButton.Visibility = Visibility.Collapsed;
            }
            // The casts match the kinds WriteBackupPlanToReg writes: DWORD values read back as int
            // and the QWORD as long. Restoring the counts lets an edited plan be saved without
            // counting again.
            i_folderCount = (int)registryKey.GetValue("FolderCount");
            l_filesize = (long)registryKey.GetValue("FileSize");
            i_fileCount = (int)registryKey.GetValue("FileCount");
            SourceFilestring = (string)registryKey.GetValue("Source");
            // WriteBackupPlanToReg writes the advanced settings back, so they start as the plan's.
            advanceWindow.LoadBackupPlan(ID);
        }

        private void GetPlanNames()
        {
            Microsoft.Win32.RegistryKey registryKey = null;
            // CreateSubKey opens the plans key and creates it if it is absent, so on a first run
            // the list is empty rather than failing on a missing key.
            registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan");
            string[] subKeyNames = registryKey.GetSubKeyNames();
            foreach (string name in subKeyNames)
            {
                Microsoft.Win32.RegistryKey registryKey2 = registryKey.OpenSubKey(name);
                PlanNames.Add(registryKey2.GetValue("Name") as string);
            }
        }

        /// <summary>
        /// Rebuilds the advanced dialog from the stored plan on each opening and applies its result
        /// only when the dialog closes with a true DialogResult.
        /// </summary>
        private void AdvancedBtn_Click(object sender, RoutedEventArgs e)
        {
            InitialAdvancedWindow();
            advanceWindow.LoadBackupPlan(IDPass);
            advanceWindow.ShowDialog();
            if (!advanceWindow.DialogResult.GetValueOrDefault())
            {
                return;
            }
            // Real-time sync and an immediate backup are kept apart: a checked real-time box
            // clears and disables ImmediateBTN.
            if (advanceWindow.RealtimeCB.IsChecked.GetValueOrDefault())
            {
                ImmediateBTN.IsChecked = false;
                ImmediateBTN.IsEnabled = false;
            }
            else
            {
                ImmediateBTN.IsEnabled = true;
            }
            if (PlanNameTB.Text == "")
            {
                BTNNext.IsEnabled = false;
            }
            else
            {
                BTNNext.IsEnabled = true;
            }
        }

        private void BTNCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clears the shared immediate-backup name, which BTNNext_Click may have set before a
            // later check failed.
            global_var.sImmediateBackupTaskName = "";
            base.DialogResult = false;
            Close();
        }

        /// <summary>
        /// Validates in this order: a real name, legal characters, a unique name for a new plan, at
        /// least one source, then a destination. Each failure shows a message and leaves the dialog
        /// open.
        /// </summary>
        private void BTNNext_Click(object sender, RoutedEventArgs e)
        {
            string text = PlanNameTB.Text;
            Common_Function common_Function = new Common_Function();
            // A false b_PlanNameClicked means the box still shows the placeholder prompt, which
            // must not be saved as a name.
            if (!b_PlanNameClicked || (b_PlanNameClicked && text.Equals("")))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_JobNameCannotBeEmpty);
                return;
            }
            if (!common_Function.bFolderPathLegal(text))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_CannotUseSpecialCharInJobName);
                return;
            }
            // Only new plans are checked here; when editing, current_planName is set and any name
            // in PlanNames is accepted.
            if (PlanNames.Contains(text) && current_planName.Equals(string.Empty))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_JobNameAlreadyExists);
                return;
            }
            // The immediate-backup name is set before the source and destination checks, so it
            // stays set if those checks fail and the dialog remains open.
            if (ImmediateBTN.IsChecked.GetValueOrDefault())
            {
                global_var.sImmediateBackupTaskName = text;
            }
            else
            {
                global_var.sImmediateBackupTaskName = "";
            }
            if (BackupItemListView.Items.Count == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFoldersToBackup);
            }
            else if (DestTB.Text.Equals(""))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectDestinationFolder);
            }
            else
            {
                // Setting DialogResult closes the modal dialog, but the rest of this handler,
                // including the registry write, still runs before the caller's ShowDialog returns.
                base.DialogResult = true;
                WriteBackupPlanToReg();
                Close();
            }
        }

        /// <summary>
        /// Writes every setting of the plan to its subkey and records analytics events as it goes;
        /// it is called once, after all validation has passed.
        /// </summary>
        private void WriteBackupPlanToReg()
        {
            // These run before checkedWD and checkedMD are read further down.
            advanceWindow.CheckSelectMonthDay();
            advanceWindow.CheckSelectWeekDay();
            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan");
            // A new plan gets a positive random ID from four random bytes, e.g. an Int32 of
            // -123456 becomes 123456. A result of 0 is raised to 1 because 0 marks a plan with no
            // ID.
            if (PlanID == 0)
            {
                byte[] data = new byte[4];
                RandomNumberGenerator.Create().GetBytes(data);
                PlanID = Math.Abs(BitConverter.ToInt32(data, 0));
                if (PlanID == 0)
                {
                    PlanID = 1;
                }
            }
            AppLog.LogCrash("Add Backup Plan");
            // When editing, CreateSubKey opens the existing subkey, so values not rewritten below,
            // such as LastBackupTime, keep their stored contents.
            Microsoft.Win32.RegistryKey registryKey2 = registryKey.CreateSubKey(PlanID.ToString());
            registryKey2.SetValue("Name", PlanNameTB.Text, Microsoft.Win32.RegistryValueKind.String);
            if (b_PlanDesClicked)
            {
                registryKey2.SetValue("Description", DestTB.Text, Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                registryKey2.SetValue("Description", "", Microsoft.Win32.RegistryValueKind.String);
            }
            // The checkbox states are stored as DWORD 1 or 0.
            registryKey2.SetValue("CreateShortCut", advanceWindow.CreateShortCutCB.IsChecked, Microsoft.Win32.RegistryValueKind.DWord);
            registryKey2.SetValue("RealtimeSync", advanceWindow.RealtimeCB.IsChecked, Microsoft.Win32.RegistryValueKind.DWord);
            // Real-time sync is tracked as the quick-backup function; otherwise a plan without
            // compression is tracked as having no security.
            if (advanceWindow.RealtimeCB.IsChecked == true)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_BackupQuick);
                parameters.Add(EventParameter.Security, BackupSecurity.RealTime);
            }
            else if (advanceWindow.CompressCB.IsChecked == false)
            {
                Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.SecurityNone);
                parameters.Add(EventParameter.Security, BackupSecurity.None);
            }
            registryKey2.SetValue("Compress", advanceWindow.CompressCB.IsChecked, Microsoft.Win32.RegistryValueKind.DWord);
            // Selection 1 of the compression combo means compress and encrypt; any other selection
            // clears Encrypt and empties EncryptKey.
            if (advanceWindow.CBCompressSelect.SelectedIndex == 1)
            {
                Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.CompressEncrypt);
                parameters.Add(EventParameter.Security, BackupSecurity.CompressEncrypt);
                registryKey2.SetValue("Encrypt", value: true, Microsoft.Win32.RegistryValueKind.DWord);
                // No new password typed (Advanced not opened on an edit): the plan keeps its key.
                string value = advanceWindow.PWBox.Password == "" ? registryKey2.GetValue("EncryptKey") as string : TextEncrypt.MD5Hasher(advanceWindow.PWBox.Password, 1);
                registryKey2.SetValue("EncryptKey", value, Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                if (advanceWindow.CompressCB.IsChecked == true)
                {
                    Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.CompressOnly);
                    parameters.Add(EventParameter.Security, BackupSecurity.Compress);
                }
                registryKey2.SetValue("Encrypt", value: false, Microsoft.Win32.RegistryValueKind.DWord);
                registryKey2.SetValue("EncryptKey", "", Microsoft.Win32.RegistryValueKind.String);
            }
            // The last path segment of the subkey name is the plan ID, so a subkey named "123456"
            // stores "123456" here as a string value.
            registryKey2.SetValue("ID", Convert.ToInt32(Path.GetFileNameWithoutExtension(registryKey2.Name)), Microsoft.Win32.RegistryValueKind.String);
            registryKey2.SetValue("FileCount", i_fileCount, Microsoft.Win32.RegistryValueKind.DWord);
            registryKey2.SetValue("FolderCount", i_folderCount, Microsoft.Win32.RegistryValueKind.DWord);
            registryKey2.SetValue("FileSize", l_filesize, Microsoft.Win32.RegistryValueKind.QWord);
            registryKey2.SetValue("Source", SourceFilestring, Microsoft.Win32.RegistryValueKind.String);
            registryKey2.SetValue("Destination", DestTB.Text, Microsoft.Win32.RegistryValueKind.String);
            // The combo index is stored unchanged and follows ScheduleTypeSelectItem: 0 manual, 1
            // daily, 2 weekly, 3 monthly.
            registryKey2.SetValue("ScheduleType", advanceWindow.ScheduleTypeSelectCB.SelectedIndex, Microsoft.Win32.RegistryValueKind.DWord);
            if (advanceWindow.ScheduleTypeSelectCB.SelectedIndex == 0)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.ScheduleNone);
                parameters.Add(EventParameter.Schedule, Schedule.None);
            }
            else if (advanceWindow.ScheduleTypeSelectCB.SelectedIndex == 1)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Daily);
                parameters.Add(EventParameter.Schedule, Schedule.Daily);
            }
            else if (advanceWindow.ScheduleTypeSelectCB.SelectedIndex == 2)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Weekly);
                parameters.Add(EventParameter.Schedule, Schedule.Weekly);
            }
            else if (advanceWindow.ScheduleTypeSelectCB.SelectedIndex == 3)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Monthly);
                parameters.Add(EventParameter.Schedule, Schedule.Monthly);
            }
            DateTime? value2 = advanceWindow.TimeSettingDTU.Value;
            // Stored as a 12-hour time with an en-US AM/PM marker whatever the user's culture,
            // e.g. 14:05 becomes "02:05 PM".
            string value3 = value2.Value.ToString("hh:mm tt", CultureInfo.CreateSpecificCulture("en-US"));
            registryKey2.SetValue("ScheduleTime", value3, Microsoft.Win32.RegistryValueKind.String);
            registryKey2.SetValue("ScheduleDayOfWeek", advanceWindow.checkedWD, Microsoft.Win32.RegistryValueKind.String);
            registryKey2.SetValue("ScheduleDayOfMonth", advanceWindow.checkedMD, Microsoft.Win32.RegistryValueKind.String);
            // A new plan gets a zero Result and empty sync and backup times; an edited plan keeps
            // its stored history.
            if (current_planName.Equals(string.Empty))
            {
                AppLog.LogPN(PlanNameTB.Text, Win_Elite_App.Resources.Resources.MSG_NewJobCreated);
                registryKey2.SetValue("Result", 0, Microsoft.Win32.RegistryValueKind.DWord);
                registryKey2.SetValue("LastSyncTime", "", Microsoft.Win32.RegistryValueKind.String);
                registryKey2.SetValue("LastBackupTime", "", Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                AppLog.LogPN(current_planName, Win_Elite_App.Resources.Resources.LTaskModified);
            }
            // Switching an existing plan to real-time sync resets its LastSyncTime.
            if (!current_planName.Equals(string.Empty) && advanceWindow.RealtimeCB.IsChecked.GetValueOrDefault())
            {
                registryKey2.SetValue("LastSyncTime", "", Microsoft.Win32.RegistryValueKind.String);
            }
            if (advanceWindow.CreateShortCutCB.IsChecked == true)
            {
                CreatePlanShorcut(PlanNameTB.Text, PlanID.ToString());
            }
            // All the collected parameters are sent as a single BackupSettings event.
            GA4tracker.trackEventAsync(EventName.BackupSettings, ref parameters);
        }

        /// <summary>
        /// Placeholder handler: on the first focus it clears the prompt and darkens the text, then
        /// detaches itself so later focus keeps what the user typed.
        /// </summary>
        private void TextBoxFocused(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Text = string.Empty;
            (sender as TextBox).Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            (sender as TextBox).GotFocus -= TextBoxFocused;
            if (sender as TextBox == PlanNameTB)
            {
                b_PlanNameClicked = true;
            }
        }

        private void FileItemSelected(object sender, MouseButtonEventArgs e)
        {
            _ = (sender as ListViewItem).DataContext;
        }

        private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            // The explorer dialog opens over the current items and returns its picks in
            // global_var.FileSystemObjectInfos; null means nothing was chosen.
            new InfodialogFileExplorer(Win_Elite_App.Resources.Resources.LSelectWhat, BackupItemListView.Items).ShowDialog();
            if (global_var.FileSystemObjectInfos == null)
            {
                return;
            }
            IEnumerable<string> enumerable = global_var.FileSystemObjectInfos.Select((TreeViewFileExplorer.ShellClasses.FileSystemObjectInfo x) => x.FileSystemInfo.FullName);
            if (enumerable == null)
            {
                return;
            }
            // A non-empty pick replaces the whole list and SourceFilestring instead of adding to
            // them.
            if (enumerable.Count() > 0)
            {
                SourceFilestring = string.Empty;
                BackupItemListView.Items.Clear();
            }
            foreach (string item in enumerable)
            {
                // A pick equal to the destination stops the handler at once; items added before it
                // stay in the list, and no count runs.
                if (item.Equals(DestTB.Text) && item != "")
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LSameSourceDestinationFolder + Environment.NewLine + DestTB.Text);
                    return;
                }
                BackupItem newItem = new BackupItem
                {
                    str_FileName = item
                };
                BackupItemListView.Items.Add(newItem);
            }
            AddFilesImageButton.Visibility = Visibility.Collapsed;
            // The busy indicator stays up until ThreadCalculate clears it through the Dispatcher.
            BackupBusyIndicator.IsBusy = true;
            CalculateCountAndSize();
            SelectDestBtn.IsEnabled = true;
            SelectDestImageButton.IsEnabled = true;
            // Once sources exist, choosing a destination, Immediate and Advanced are all enabled.
            ControlEnable(bcontrol: true);
            if (PlanNameTB.Text == "")
            {
                BTNNext.IsEnabled = false;
            }
            else
            {
                BTNNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Adds the picked files to the list, skipping any file that is already listed or lies
        /// under a listed folder, then counts again.
        /// </summary>
        private void AddFileBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.Multiselect = true;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (commonOpenFileDialog.FileNames != null)
            {
                foreach (string fileName in commonOpenFileDialog.FileNames)
                {
                    bool flag = false;
                    bool flag2 = false;
                    foreach (BackupItem item in BackupItemListView.Items)
                    {
                        if (fileName.Equals(item.str_FileName))
                        {
                            flag = true;
                            break;
                        }
                        // The trailing backslash is trimmed before one is added, so both
                        // "D:\Photos" and the root "D:\" give a correct prefix. "D:\Photos\a.jpg"
                        // is then skipped while "D:\Photos2\a.jpg" is kept. The exact-match test
                        // above is case-sensitive; this prefix test ignores case.
                        if (fileName.StartsWith(item.str_FileName.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            flag2 = true;
                            break;
                        }
                    }
                    if (!flag && !flag2)
                    {
                        BackupItem newItem = new BackupItem
                        {
                            str_FileName = fileName
                        };
                        BackupItemListView.Items.Add(newItem);
                    }
                }
            }
            // SourceFilestring is not cleared here, so ThreadCalculate appends only the new paths.
            BackupBusyIndicator.IsBusy = true;
            CalculateCountAndSize();
        }

        private void DeleteFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing items changes SelectedItems while it
            // is being walked.
            object[] array = BackupItemListView.SelectedItems.Cast<object>().ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                object item = array[i];
                // Each removal is queued on the current dispatcher, and the count below is queued
                // after them, so it runs once all the removals have happened.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)delegate
                {
                    BackupItemListView.Items.Remove(item);
                });
            }
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)delegate
            {
                // SourceFilestring is rebuilt from nothing, because ThreadCalculate only appends
                // and would otherwise keep the removed paths.
                SourceFilestring = string.Empty;
                BackupBusyIndicator.IsBusy = true;
                CalculateCountAndSize();
            });
        }

        private void CleanAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empties the list; the count that follows then sets every total to zero.
            BackupItemListView.Items.Clear();
            SourceFilestring = string.Empty;
            BackupBusyIndicator.IsBusy = true;
            CalculateCountAndSize();
        }

        private void CalculateCountAndSize()
        {
            // An older counting thread that is still alive is aborted before a new ThreadCalculate
            // thread starts. Any exception from Abort is logged, and the new run starts anyway.
            if (previous_thread != null && previous_thread.IsAlive)
            {
                try
                {
                    previous_thread.Abort();
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Cancel Calculate Count&Size Error", ex.ToString());
                }
            }
            Thread thread = new Thread(ThreadCalculate);
            previous_thread = thread;
            thread.Start();
        }

        /// <summary>
        /// Lazily lists files under path in breadth-first order, using the list as a queue: each
        /// directory's subfolders are appended, and its files are yielded after passing all three
        /// exclusion lists. Subfolders are queued only for AllDirectories. An error on a directory
        /// sets b_NoAccess and records the exception message once in ErrorPaths, and the walk then
        /// continues.
        /// </summary>
        public IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            List<string> list = new List<string> { path };
            while (list.Count > 0)
            {
                string text = list[0];
                list.RemoveAt(0);
                if (searchOption.HasFlag(SearchOption.AllDirectories))
                {
                    try
                    {
                        string[] directories = Directory.GetDirectories(text);
                        list.AddRange(directories);
                    }
                    catch (Exception ex)
                    {
                        b_NoAccess = true;
                        if (!ErrorPaths.Contains(ex.Message))
                        {
                            ErrorPaths.Add(ex.Message);
                        }
                    }
                }
                List<string> list2 = new List<string>();
                try
                {
                    list2 = Directory.GetFiles(text, searchPattern, SearchOption.TopDirectoryOnly).ToList();
                }
                catch (Exception ex2)
                {
                    b_NoAccess = true;
                    if (!ErrorPaths.Contains(ex2.Message))
                    {
                        ErrorPaths.Add(ex2.Message);
                    }
                }
                foreach (string file in list2)
                {
                    // Excluded directories are still entered, but their files are dropped because
                    // their paths contain the excluded fragment.
                    if (!ExcludedFiles.Any((string s) => file.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0) && !ExcludedExtensions.Any((string s) => Path.GetExtension(file).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0) && !ExcludedEnds.Any((string s) => file.EndsWith(s, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Recursively adds to i_folderCount, i_fileCount and l_filesize. A subfolder whose path
        /// matches ExcludedFiles is neither counted nor entered, and files are filtered only by
        /// extension and ending. The starting folder is not counted, so a folder holding A and B,
        /// with C inside A, adds 3. An error listing a folder ends the work on that folder and is
        /// reported to Crashes, while counts from subfolders already walked remain.
        /// </summary>
        private void GetAllFileInfo(DirectoryInfo dir_info)
        {
            try
            {
                DirectoryInfo[] directories = dir_info.GetDirectories();
                foreach (DirectoryInfo subdir_info in directories)
                {
                    if (!ExcludedFiles.Any((string s) => subdir_info.FullName.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                    {
                        i_folderCount++;
                        GetAllFileInfo(subdir_info);
                    }
                }
                FileInfo[] files = dir_info.GetFiles();
                foreach (FileInfo file_info in files)
                {
                    if (!ExcludedExtensions.Any((string s) => Path.GetExtension(file_info.FullName).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0) && !ExcludedEnds.Any((string s) => file_info.FullName.EndsWith(s, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        i_fileCount++;
                        l_filesize += file_info.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    {
                        "Where",
                        "GetAllFileInfo"
                    },
                    {
                        "Path",
                        dir_info.FullName
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the counting thread. It resets the totals, copies the list through
        /// Dispatcher.Invoke because the ItemCollection belongs to the UI thread, and then counts
        /// each item: a file adds one and its length, and anything else is walked as a folder.
        /// </summary>
        public void ThreadCalculate()
        {
            i_fileCount = 0;
            l_filesize = 0L;
            i_folderCount = 0;
            List<BackupItem> list = new List<BackupItem>();
            List<BackupItem> items = Dispatcher.Invoke(() => BackupItemListView.Items.Cast<BackupItem>().ToList());
            foreach (BackupItem item in items)
            {
                if (File.Exists(item.str_FileName))
                {
                    i_fileCount++;
                    l_filesize += new FileInfo(item.str_FileName).Length;
                }
                else
                {
                    // Errors inside the walk are caught within GetAllFileInfo; this catch receives
                    // what the DirectoryInfo constructor throws for the path.
                    try
                    {
                        DirectoryInfo dir_info = new DirectoryInfo(item.str_FileName);
                        GetAllFileInfo(dir_info);
                    }
                    catch (Exception ex)
                    {
                        if (ex.ToString().Contains("System.UnauthorizedAccessException"))
                        {
                            b_NoAccess = true;
                            list.Add(item);
                        }
                        AppLog.LogEX("Calculate File count&Size, Folder Error UnauthorizedAccessException", ex.ToString());
                    }
                }
                // The path is appended only if it is not already one of the lines, so repeated
                // counts do not duplicate entries.
                if (!SourceFilestring.Split(new string[1] { Environment.NewLine }, StringSplitOptions.None).Contains(item.str_FileName))
                {
                    SourceFilestring = SourceFilestring + item.str_FileName + Environment.NewLine;
                }
            }
            // When any walk failed, the collected error messages are logged on the UI thread.
            if (b_NoAccess)
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    AppLog.LogIN(Environment.NewLine + string.Join(Environment.NewLine, ErrorPaths));
                    BackupBusyIndicator.IsBusy = false;
                });
            }
            // The busy indicator is cleared on the UI thread whether or not errors occurred.
            Dispatcher.BeginInvoke((Action)delegate
            {
                BackupBusyIndicator.IsBusy = false;
            });
        }

        /// <summary>
        /// Counts the files in folder's top level plus every file beneath each subfolder not
        /// matched by ExcludedFiles; extension and ending filters are not applied. A failure
        /// anywhere inside one subfolder drops that subfolder's whole count and is logged. A
        /// failure on folder itself is reported to Crashes, and the count so far is returned.
        /// </summary>
        public int PathFileCount(string folder)
        {
            int num = 0;
            try
            {
                string[] directories = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
                foreach (string dir in directories)
                {
                    try
                    {
                        if (ExcludedFiles.Any((string s) => dir.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        {
                            continue;
                        }
                        num += Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Path File Count Fail", ex.ToString());
                    }
                }
                num += Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly).Length;
            }
            catch (Exception ex2)
            {
                Crashes.TrackError(ex2, new Dictionary<string, string>
                {
                    {
                        "Where",
                        "PathFileCount"
                    },
                    {
                        "Path",
                        folder
                    }
                });
            }
            return num;
        }

        /// <summary>
        /// Works like PathFileCount but sums file lengths; a failure to read any file inside a
        /// subfolder drops that subfolder's whole total.
        /// </summary>
        public long PathFileSize(string folder)
        {
            long num = 0L;
            try
            {
                string[] directories = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
                foreach (string dir in directories)
                {
                    try
                    {
                        if (ExcludedFiles.Any((string s) => dir.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        {
                            continue;
                        }
                        num += Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum((string t) => new FileInfo(t).Length);
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Path File size Fail", ex.ToString());
                    }
                }
                num += Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly).Sum((string t) => new FileInfo(t).Length);
            }
            catch (Exception ex2)
            {
                Crashes.TrackError(ex2, new Dictionary<string, string>
                {
                    {
                        "Where",
                        "PathFileSize"
                    },
                    {
                        "Path",
                        folder
                    }
                });
            }
            return num;
        }

        /// <summary>
        /// Counts every folder below each non-excluded top-level subfolder, then adds all top-level
        /// subfolders, including excluded ones. For example, subfolders A, holding two folders, and
        /// "$RECYCLE.BIN" give 2 + 2 = 4.
        /// </summary>
        public int PathFolderCount(string folder)
        {
            int num = 0;
            try
            {
                string[] directories = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
                foreach (string dir in directories)
                {
                    try
                    {
                        if (ExcludedFiles.Any((string s) => dir.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        {
                            continue;
                        }
                        num += Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).Length;
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Path Folder Count Fail", ex.ToString());
                    }
                }
                num += Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly).Length;
            }
            catch (Exception ex2)
            {
                Crashes.TrackError(ex2, new Dictionary<string, string>
                {
                    {
                        "Where",
                        "PathFolderCount"
                    },
                    {
                        "Path",
                        folder
                    }
                });
            }
            return num;
        }

        /// <summary>
        /// Lets the user pick a destination folder and refuses one equal to a listed source,
        /// compared as an exact case-sensitive string, then shows the free space of that drive.
        /// </summary>
        private void SelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.IsFolderPicker = true;
            commonOpenFileDialog.InitialDirectory = DestTB.Text;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (commonOpenFileDialog.FileName != null)
            {
                foreach (BackupItem item in BackupItemListView.Items)
                {
                    if (item.str_FileName.Equals(commonOpenFileDialog.FileName))
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LSameSourceDestinationFolder + Environment.NewLine + commonOpenFileDialog.FileName);
                        return;
                    }
                }
                DestTB.Text = commonOpenFileDialog.FileName;
                DriveInfo driveInfo = new DriveInfo(DestTB.Text.Substring(0, 1));
                if (driveInfo.IsReady)
                {
                    lDiskCapacity = driveInfo.AvailableFreeSpace;
                    string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                    SelectDestBtn.Content = Win_Elite_App.Resources.Resources.LDestination + " (" + bytesReadable + ")";
                }
                SelectDestImageButton.Visibility = Visibility.Collapsed;
            }
            // Runs even when the picker returned a null name, and enables Immediate, Advanced and
            // Next.
            ControlEnable(bcontrol: true);
            BTNNext.IsEnabled = true;
        }

        /// <summary>
        /// True when SelectPath equals one of the optical-drive values from WMI, such as "E:",
        /// ignoring case; false while the background query has added nothing yet.
        /// </summary>
        private bool CheckODD(string SelectPath)
        {
            if (lstr_CDROM.Count > 0)
            {
                foreach (string item in lstr_CDROM)
                {
                    if (item.Equals(SelectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the WQL query and adds the named property of each result as a string. When reading
        /// it fails, for example on a null property, a single space is added instead, so each
        /// result still adds one entry.
        /// </summary>
        private static void Get_WMI_Info(string strQueryLocation, string strQueryNode, ref List<string> strResult)
        {
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(strQueryLocation);
            ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
            foreach (ManagementObject item in managementObjectCollection)
            {
                try
                {
                    strResult.Add(item[strQueryNode].ToString());
                }
                catch
                {
                    strResult.Add(" ");
                }
            }
        }

        /// <summary>
        /// A desktop shortcut named after the plan that starts the program with the plan's ID, which
        /// App and MainWindow hand to the Backup page to run.
        /// </summary>
        private void CreatePlanShorcut(string PlanName, string ID)
        {
            // The shell object is created from its ProgID and used through dynamic calls.
            dynamic wshShell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            // The shortcut file is the plan name with ".lnk" on the current user's desktop.
            dynamic shortcut = wshShell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + PlanName + ".lnk");
            // The plan ID is the only command-line argument.
            shortcut.Arguments = ID;
            shortcut.TargetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarnoVia.exe");
            // A value of 1 asks for a normal window.
            shortcut.WindowStyle = 1;
            shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            shortcut.Save();
        }

        private void Immediate_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Adding files needs a name. An empty name also disables Next, but typing text never
        /// enables it.
        /// </summary>
        private void PlanNameTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(PlanNameTB.Text))
            {
                AddFilesImageButton.IsEnabled = true;
            }
            else
            {
                AddFilesImageButton.IsEnabled = false;
            }
            if (string.IsNullOrEmpty(PlanNameTB.Text))
            {
                BTNNext.IsEnabled = false;
            }
        }

        /// <summary>
        /// Leaving the box empty also disables Next.
        /// </summary>
        private void PlanNameTB_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(PlanNameTB.Text))
            {
                BTNNext.IsEnabled = false;
            }
        }
    }
}
