/*
 * Runs a three-page wizard window that creates or edits a backup plan kept under the current
 * user's BackupPlan registry key. The pages are separate grids that the Next and Back handlers
 * show and hide. The first two Next handlers check their own page, and the last one saves every
 * setting through WriteBackupPlanToReg and closes with DialogResult true. Editing starts with
 * LoadBackupPlan, which fills the controls and sets PlanID and current_planName so the save
 * rewrites the same subkey. Adding sources restarts a background count of files and bytes; its
 * totals live in shared fields and are saved with the plan.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ToggleSwitch;
using Xceed.Wpf.Toolkit.Primitives;
using Xceed.Wpf.Toolkit;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;

namespace win_elite_csharp
{
    /// <summary>
    /// Interaction logic for BackupPlanWindow.xaml
    /// </summary>
    public partial class BackupPlanWindow : Window
    {
        #region Basic Property and Variables
        /// <summary>
        /// Caption used for every validation message box in the wizard.
        /// </summary>
        public static string AppName = "GarnoVia";
        /// <summary>
        /// False while the name box still shows its placeholder text. TextBoxFocused and
        /// LoadBackupPlan set it, and FirstNext_Click treats false the same as an empty name.
        /// </summary>
        public bool b_PlanNameClicked;
        /// <summary>
        /// Same placeholder flag for the description box. While it is false, WriteBackupPlanToReg
        /// stores an empty description instead of the box text.
        /// </summary>
        public bool b_PlanDesClicked;
        /// <summary>
        /// Total files in all sources. ThreadCalculate fills it on a worker thread, LoadBackupPlan
        /// restores it, and WriteBackupPlanToReg saves it as FileCount.
        /// </summary>
        public int i_fileCount;
        /// <summary>
        /// Rebuilt from zero on each save by walking the sources that are not files. LoadBackupPlan
        /// also restores it from the registry.
        /// </summary>
        public int i_folderCount;
        /// <summary>
        /// Total bytes in all sources, set by the same count as i_fileCount and saved as the
        /// FileSize QWORD.
        /// </summary>
        public long l_filesize;
        /// <summary>
        /// Latest counting thread. CalculateCountAndSize aborts it if it is still alive before
        /// starting a new one.
        /// </summary>
        public Thread previous_thread;
        /// <summary>
        /// Day-of-month mask of 32 characters. Index n is '1' when day n is picked, and index 0 is
        /// never set. For example, days 1 and 15 give '1' at positions 1 and 15.
        /// </summary>
        public string checkedMD = "00000000000000000000000000000000";
        /// <summary>
        /// Weekday mask with Sunday at index 0 and Monday to Saturday at 1 to 6. For example,
        /// Monday and Friday give "0100010".
        /// </summary>
        public string checkedWD = "0000000";
        /// <summary>
        /// Sources joined with a newline after each entry. This is the format that LoadBackupPlan
        /// splits on "\r\n".
        /// </summary>
        public string SourceFilestring = String.Empty;
        /// <summary>
        /// Zero means a new plan, and WriteBackupPlanToReg then draws a random ID. A loaded plan
        /// keeps its subkey number here.
        /// </summary>
        public int PlanID;
        /// <summary>
        /// Names of the plans that already exist, read once in the constructor for the
        /// duplicate-name check.
        /// </summary>
        public List<string> PlanNames = new List<string>();
        /// <summary>
        /// Optical drive names from WMI, filled by a thread the constructor starts and read by
        /// CheckODD.
        /// </summary>
        private List<string> lstr_CDROM = new List<string>();
        /// <summary>
        /// Day toggle buttons in panel order. LoadBackupPlan maps entry i-1 to day i.
        /// </summary>
        public List<ToggleButton> MonthBtnList;
        public static GoogleTracker Gtracker;
        /// <summary>
        /// Empty for a new plan and set to the stored name when a plan is loaded. Its emptiness
        /// decides the duplicate check, the log text and which result fields are reset on save.
        /// </summary>
        public string current_planName = String.Empty;
        #endregion

        #region Construct/Initialize Task
        public BackupPlanWindow()
        {
            // Controls must exist before the defaults below are applied.
            InitializeComponent();
            //Google Analytics initialize
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");

            // Default schedule time is now. Only hours, minutes and AM/PM are stored later.
            TimeSettingDTU.Value = DateTime.Now;
            // Index 0 is "no schedule". Selecting it runs the selection handler, which disables
            // the time picker and hides the day panels.
            ScheduleTypeSelectCB.SelectedIndex = 0;
            NoNeedSecurityBtn.IsChecked = true;
            // Reads existing names now so FirstNext_Click can reject duplicates without touching
            // the registry again.
            GetPlanNames();


            // The WMI query can be slow, so it runs off the UI thread and fills lstr_CDROM in the
            // background.
            new Thread(() =>
            {
                Get_WMI_Info("SELECT * FROM Win32_CDROMDrive", "Drive", ref lstr_CDROM);

            }).Start();
        }
        /// <summary>
        /// Fills every page from the subkey named by ID. The keys that are read directly must
        /// exist: Name, Source, FolderCount, FileSize, FileCount and ScheduleType. The casts and
        /// Split would throw if they are missing. After this call, PlanID and current_planName put
        /// the wizard in edit mode.
        /// </summary>
        public void LoadBackupPlan(string ID)
        {
            RegistryKey registryKey = null;
            // Keeping the numeric ID stops WriteBackupPlanToReg from generating a new one, so the
            // save overwrites this plan's subkey.
            Int32.TryParse(ID, out PlanID);
            registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + ID);
            PlanNameTB.Text = String.Empty;
            PlanNameTB.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            // A loaded name is real text, so the placeholder-clearing handler is detached first.
            // Otherwise the first focus would wipe it.
            PlanNameTB.GotFocus -= TextBoxFocused;
            b_PlanNameClicked = true;
            PlanNameTB.Text = registryKey.GetValue("Name") as String;
            // Marks edit mode, which skips the duplicate-name check in FirstNext_Click and changes
            // what WriteBackupPlanToReg logs and resets.
            current_planName = registryKey.GetValue("Name") as String;

            // The description is optional. Without it the placeholder and its focus handler stay
            // in place.
            if (registryKey.GetValue("Description") != null)
            {
                PlanDesTB.Text = registryKey.GetValue("Description") as String;
                PlanDesTB.GotFocus -= TextBoxFocused;
                PlanDesTB.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                b_PlanDesClicked = true;
            }
            

            CreateShortCutCB.IsChecked = Convert.ToBoolean(registryKey.GetValue("CreateShortCut"));
            RealtimeCB.IsChecked = Convert.ToBoolean(registryKey.GetValue("RealtimeSync"));
            CompressCB.IsChecked = Convert.ToBoolean(registryKey.GetValue("Compress"));
            // Repeats CompressCB_Checked: compression and real-time sync exclude each other, and
            // the security options are usable only with compression.
            if (CompressCB.IsChecked == true)
            {
                RealtimeCB.IsChecked = false;
                RealtimeCB.IsEnabled = false;
                CompressPanel.IsEnabled = true;
            }
            else
            {
                RealtimeCB.IsEnabled = true;
                NoNeedSecurityBtn.IsChecked = true;
                PWPanel.Visibility = System.Windows.Visibility.Collapsed;
                CompressPanel.IsEnabled = false;
            }
            EncryptRadioBtn.IsChecked = Convert.ToBoolean(registryKey.GetValue("Encrypt"));
            RemoveOldCB.IsChecked = Convert.ToBoolean(registryKey.GetValue("RemoveOld"));

            String rawList = registryKey.GetValue("Source") as String;
            // Matches the newline-terminated list that WriteBackupPlanToReg builds.
            // RemoveEmptyEntries drops the empty piece after the final newline.
            String[] rawArray = rawList.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            BackupItemListView.Items.Clear();
            foreach (String item in rawArray)
            {
                BackupItemListView.Items.Add(new BackupItem
                {
                    str_FileName = item
                });
            }

            DestTB.Text = registryKey.GetValue("Destination") as String;
            // Counts are restored so a save without a recount writes the same totals back. The
            // casts expect DWORD and QWORD values.
            i_folderCount = (Int32)registryKey.GetValue("FolderCount");
            l_filesize = (Int64)registryKey.GetValue("FileSize");
            FileSizeTB.Text = GetBytesReadable((Int64)registryKey.GetValue("FileSize"));
            i_fileCount = (Int32)registryKey.GetValue("FileCount");
            int index_8 = (Int32)registryKey.GetValue("ScheduleType");
            ScheduleTypeSelectCB.SelectedIndex = index_8;
            // The time is stored for every scheduled type (1 daily, 2 weekly, 3 monthly). It uses
            // the "hh:mm tt" form written on save, for example "07:30 PM".
            if (index_8 > 0)
            {
                String dateString = registryKey.GetValue("ScheduleTime") as String;
                DateTime dateTime = DateTime.ParseExact(dateString, "hh:mm tt", CultureInfo.InvariantCulture);
                TimeSettingDTU.Value = dateTime;
            }
            if (index_8 == 2)
            {
                checkedWD = registryKey.GetValue("ScheduleDayOfWeek") as String;

                // Character 0 is Sunday and 1 to 6 are Monday to Saturday, matching
                // CheckSelectWeekDay.
                if (checkedWD.Substring(1, 1).Equals("1"))
                {
                    MonCB.IsChecked = true;
                }
                if (checkedWD.Substring(2, 1).Equals("1"))
                {
                    TueCB.IsChecked = true;
                }
                if (checkedWD.Substring(3, 1).Equals("1"))
                {
                    WedCB.IsChecked = true;
                }
                if (checkedWD.Substring(4, 1).Equals("1"))
                {
                    ThuCB.IsChecked = true;
                }
                if (checkedWD.Substring(5, 1).Equals("1"))
                {
                    FriCB.IsChecked = true;
                }
                if (checkedWD.Substring(6, 1).Equals("1"))
                {
                    SatCB.IsChecked = true;
                }
                if (checkedWD.Substring(0, 1).Equals("1"))
                {
                    SunCB.IsChecked = true;
                }
            }

            if (index_8 == 3)
            {
                // Collects the day buttons in panel order. Day i is taken to be entry i-1, so the
                // panels must list days 1 to 31 in order.
                MonthBtnList = new List<ToggleButton>();
                var innerPanels = MonthDayInnerPanel.Children.OfType<WrapPanel>();
                foreach (var x in innerPanels)
                {
                    var radioButtons = x.Children.OfType<ToggleButton>();
                    foreach (var radio in radioButtons)
                    {
                        MonthBtnList.Add(radio);
                    }
                }

                checkedMD = registryKey.GetValue("ScheduleDayOfMonth") as String;
                // Position 0 of the mask is unused. Days 1 to 31 sit at positions 1 to 31.
                for (int i = 1; i < 32; i++)
                {
                    if (checkedMD.Substring(i, 1).Equals("1"))
                    {
                        MonthBtnList[i - 1].IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// CreateSubKey makes the BackupPlan key on first run, so the loop simply finds no subkeys
        /// instead of failing on a missing key.
        /// </summary>
        private void GetPlanNames()
        {
            RegistryKey registryKey = null;
            registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan"); //create and open BackupPlan subkey
            foreach (string i_PlanID in registryKey.GetSubKeyNames())
            {
                RegistryKey test = registryKey.OpenSubKey(i_PlanID);
                PlanNames.Add(test.GetValue("Name") as String);
            }
        }

        #endregion

        #region FirstGrid Logic
        /// <summary>
        /// Checks page one in order (name present, legal characters, not a duplicate, passwords)
        /// and stops at the first failure with a localized message.
        /// </summary>
        private void FirstNext_Click(object sender, RoutedEventArgs e)
        {
            String str_planName = PlanNameTB.Text;
            // An untouched box still holds placeholder text, so it counts as empty even though
            // Text is not "".
            if (!b_PlanNameClicked || (b_PlanNameClicked && str_planName.Equals("")))
            {
                MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_JobNameCannotBeEmpty") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // These are the characters Windows forbids in file names. The name later becomes the
            // desktop shortcut's .lnk file name.
            if (str_planName.Contains("\\") || str_planName.Contains("/") || str_planName.Contains(":") || str_planName.Contains("*") || str_planName.Contains("?") || str_planName.Contains("\"") || str_planName.Contains("<") || str_planName.Contains(">") || str_planName.Contains("|"))
            {
                MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_CannotUseSpecialCharInJobName") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The duplicate check runs only for new plans. When editing, current_planName is set
            // and the loaded name is already in PlanNames.
            if (PlanNames.Contains(str_planName) && current_planName.Equals(string.Empty))
            {
                MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_JobNameAlreadyExists") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The password is checked only when the encrypt option is both checked and enabled.
            if ((bool)EncryptRadioBtn.IsChecked && EncryptRadioBtn.IsEnabled)
            {
                if ((PWBox.Password).Equals(""))
                {
                    MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                    System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_PasswordCannotBeBlank") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                else if ((ConfirmPWBox.Password).Equals(""))
                {
                    MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                    System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_ConfirmCannotBeBlank") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                else if (!(PWBox.Password).Equals(ConfirmPWBox.Password))
                {
                    MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                    System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_PasswordDoesNotMatch") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            // Moves to page two. Nothing is saved until the third page's Next.
            FirstGrid.Visibility = System.Windows.Visibility.Collapsed;
            SecondGrid.Visibility = System.Windows.Visibility.Visible;
        }
        private void FirstCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        #endregion

        #region Second Grid Logic
        private void SecondBack_Click(object sender, RoutedEventArgs e)
        {
            FirstGrid.Visibility = System.Windows.Visibility.Visible;
            SecondGrid.Visibility = System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Page two needs at least one source and a destination. Counting may still be running, but
        /// SecondNext stays disabled until it finishes.
        /// </summary>
        private void SecondNext_Click(object sender, RoutedEventArgs e)
        {
            if (BackupItemListView.Items.Count == 0)
            {
                MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectFilesFoldersToBackup") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (DestTB.Text.Equals(""))
            {
                MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                System.Windows.MessageBox.Show(Application.Current.FindResource("MSG_PleaseSelectDestinationFolder") as string, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            SecondGrid.Visibility = System.Windows.Visibility.Collapsed;
            ThirdGrid.Visibility = System.Windows.Visibility.Visible;
        }
        private void SecondCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        #endregion

        #region Third Grid Logic
        private void ThirdBack_Click(object sender, RoutedEventArgs e)
        {
            SecondGrid.Visibility = System.Windows.Visibility.Visible;
            ThirdGrid.Visibility = System.Windows.Visibility.Collapsed;
        }
        private void ThirdNext_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set before the write. Setting it on a dialog window also starts
            // closing it.
            DialogResult = true;
            WriteBackupPlanToReg();
            Close();
        }

        /// <summary>
        /// Rebuilds checkedMD from the toggle buttons, using each button's text as its day number.
        /// For example, a checked "15" replaces the character at index 15 with '1'.
        /// </summary>
        void CheckSelectMonthDay()
        {
            checkedMD = "00000000000000000000000000000000";
            var innerPanels = MonthDayInnerPanel.Children.OfType<WrapPanel>();
            foreach (var x in innerPanels)
            {
                var radioButtons = x.Children.OfType<ToggleButton>();
                foreach (var radio in radioButtons)
                {
                    if ((bool)radio.IsChecked)
                    {
                        int ConvertedMonthDay = Convert.ToInt32(radio.Content.ToString());
                        checkedMD = checkedMD.Remove(ConvertedMonthDay, 1);
                        checkedMD = checkedMD.Insert(ConvertedMonthDay, "1");
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the seven-character weekday mask from scratch. Sunday is at index 0 and Monday
        /// to Saturday at 1 to 6.
        /// </summary>
        void CheckSelectWeekDay()
        {
            checkedWD = "0000000";
            if ((bool)MonCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(1, 1);
                checkedWD = checkedWD.Insert(1, "1");
            }
            if ((bool)TueCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(2, 1);
                checkedWD = checkedWD.Insert(2, "1");
            }
            if ((bool)WedCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(3, 1);
                checkedWD = checkedWD.Insert(3, "1");
            }
            if ((bool)ThuCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(4, 1);
                checkedWD = checkedWD.Insert(4, "1");
            }
            if ((bool)FriCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(5, 1);
                checkedWD = checkedWD.Insert(5, "1");
            }
            if ((bool)SatCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(6, 1);
                checkedWD = checkedWD.Insert(6, "1");
            }
            if ((bool)SunCB.IsChecked)
            {
                checkedWD = checkedWD.Remove(0, 1);
                checkedWD = checkedWD.Insert(0, "1");
            }
        }

        /// <summary>
        /// Writes every setting into the plan's subkey, creating it if needed. The masks are
        /// rebuilt first so they match the controls, even for schedule types that do not use them.
        /// </summary>
        private void WriteBackupPlanToReg()
        {
            CheckSelectMonthDay();
            CheckSelectWeekDay();
            RegistryKey registryKey = null;
            registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan"); //create and open BackupPlan subkey

            // A new plan gets a random non-negative ID. It becomes the subkey name and the
            // shortcut argument.
            if (PlanID == 0)
            {
                Random rand = new Random(DateTime.Now.Millisecond);
                PlanID = rand.Next();
            }

            // CreateSubKey opens the subkey if it exists, so an edited plan is overwritten in
            // place.
            RegistryKey planRegistryKey = registryKey.CreateSubKey(PlanID + "");//Creat subkey

            //Plan Detail
            planRegistryKey.SetValue("Name", PlanNameTB.Text, RegistryValueKind.String);
            // A description still showing its placeholder is stored as empty text.
            if (b_PlanDesClicked)
            {
                planRegistryKey.SetValue("Description", PlanDesTB.Text, RegistryValueKind.String);
            }else{
                planRegistryKey.SetValue("Description", "", RegistryValueKind.String);
            }
            planRegistryKey.SetValue("CreateShortCut", CreateShortCutCB.IsChecked, RegistryValueKind.DWord);
            planRegistryKey.SetValue("RealtimeSync", RealtimeCB.IsChecked, RegistryValueKind.DWord);
            if ((bool)RealtimeCB.IsChecked)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_BackupQuick);
            }
            planRegistryKey.SetValue("Compress", CompressCB.IsChecked, RegistryValueKind.DWord);
            if (!(bool)CompressCB.IsChecked)
            {
                Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.SecurityNone);
            }
            

            // The encrypt flag and key are written on every save. EncryptKey is emptied when
            // encryption is off, so an edit cannot leave an old key behind.
            if ((bool)EncryptRadioBtn.IsChecked)
            {
                Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.CompressEncrypt);
                planRegistryKey.SetValue("Encrypt", true, RegistryValueKind.DWord);
                String EncryptKey = TextEncrypt.MD5Hasher(PWBox.Password, 1);
                planRegistryKey.SetValue("EncryptKey", EncryptKey, RegistryValueKind.String);
            }
            else
            {
                Gtracker.trackEventAsync(Category.TaskSecurity, WhatEvent.CompressOnly);
                planRegistryKey.SetValue("Encrypt", false, RegistryValueKind.DWord);
                planRegistryKey.SetValue("EncryptKey", "", RegistryValueKind.String);
            }
            // The subkey's full path ends with the numeric ID. Path.GetFileNameWithoutExtension
            // returns the part after the last backslash, for example "12345".
            planRegistryKey.SetValue("ID", Convert.ToInt32(Path.GetFileNameWithoutExtension(planRegistryKey.Name)), RegistryValueKind.String);
            planRegistryKey.SetValue("FileCount", i_fileCount, RegistryValueKind.DWord);
            i_folderCount = 0;
            // Any source that is not an existing file is treated as a folder, and its nested
            // folders are added to the count. A folder that cannot be read is logged and adds
            // nothing.
            foreach (BackupItem item in BackupItemListView.Items)
            {
                if (!File.Exists(item.str_FileName))
                {
                    // A path of three characters or fewer, such as "C:\", is taken as a drive
                    // root. PathFolderCount handles each top-level folder on its own so one
                    // unreadable folder does not stop the whole count.
                    if (item.str_FileName.Length <= 3)
                    {
                        i_folderCount += PathFolderCount(item.str_FileName);
                    }
                    else
                    {
                        try
                        {
                            i_folderCount += Directory.GetDirectories(item.str_FileName, "*.*", SearchOption.AllDirectories).Length;

                        }
                        catch (Exception vEX)
                        {
                            AppLog.LogEX("Count Folder Count Error", vEX.ToString());
                        }
                    }
                }
                // Builds the newline-terminated source list that LoadBackupPlan splits apart.
                SourceFilestring = SourceFilestring + item.str_FileName + Environment.NewLine;

            }
            planRegistryKey.SetValue("FolderCount", i_folderCount, RegistryValueKind.DWord);
            planRegistryKey.SetValue("FileSize", l_filesize, RegistryValueKind.QWord);
            planRegistryKey.SetValue("Source", SourceFilestring, RegistryValueKind.String);
            planRegistryKey.SetValue("Destination", DestTB.Text, RegistryValueKind.String);
            planRegistryKey.SetValue("RemoveOld", RemoveOldCB.IsChecked, RegistryValueKind.DWord);

            //Schedule Settings
            planRegistryKey.SetValue("ScheduleType", ScheduleTypeSelectCB.SelectedIndex, RegistryValueKind.DWord);
            // Index to type: 0 none, 1 daily, 2 weekly, 3 monthly. Only the tracking event differs
            // here, and the stored ScheduleType is the index itself.
            if (ScheduleTypeSelectCB.SelectedIndex == 0)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.ScheduleNone);
            }
            else if (ScheduleTypeSelectCB.SelectedIndex == 1)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Daily);
            }
            else if (ScheduleTypeSelectCB.SelectedIndex == 2)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Weekly);
            }
            else if (ScheduleTypeSelectCB.SelectedIndex == 3)
            {
                Gtracker.trackEventAsync(Category.TaskSchedule, WhatEvent.Monthly);
            }
            DateTime time = (DateTime)TimeSettingDTU.Value; //non-null assertion    
            // Fixed en-US "hh:mm tt" output, for example "07:30 PM". This matches the
            // invariant-culture ParseExact in LoadBackupPlan.
            String dateString = time.ToString("hh:mm tt", CultureInfo.CreateSpecificCulture("en-US"));
            planRegistryKey.SetValue("ScheduleTime", dateString, RegistryValueKind.String);
            planRegistryKey.SetValue("ScheduleDayOfWeek", checkedWD, RegistryValueKind.String);
            planRegistryKey.SetValue("ScheduleDayOfMonth", checkedMD, RegistryValueKind.String);


            // Only a new plan gets its result and last-run times initialized. An edited plan keeps
            // its history.
            if (current_planName.Equals(string.Empty))
            {
                AppLog.LogPN(PlanNameTB.Text, Application.Current.FindResource("MSG_NewJobCreated").ToString());
                planRegistryKey.SetValue("Result", 0, RegistryValueKind.DWord);
                planRegistryKey.SetValue("LastSyncTime", "", RegistryValueKind.String);
                planRegistryKey.SetValue("LastBackupTime", "", RegistryValueKind.String);
            }
            else
            {
                AppLog.LogPN(current_planName, Application.Current.FindResource("LTaskModified").ToString());
            }

            // When editing, turning real-time sync on clears LastSyncTime so the next sync does
            // not rely on the old value.
            if (!current_planName.Equals(string.Empty))
            {
                //reset last sync time;
                if ((bool)RealtimeCB.IsChecked)
                {
                    planRegistryKey.SetValue("LastSyncTime", "", RegistryValueKind.String);
                }
            }

            // A shortcut is made on every save while the option is on. Saving with the same name
            // writes the same .lnk path again.
            if ((bool)CreateShortCutCB.IsChecked)
            {
                CreatePlanShorcut(PlanNameTB.Text, PlanID.ToString());
            }

        }

        private void ThirdCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion
        #region UI Controller

        /// <summary>
        /// Placeholder handler for the name and description boxes. On first focus it clears the
        /// hint text, sets black text, unsubscribes itself so later focus keeps the typed text, and
        /// sets the matching flag.
        /// </summary>
        private void TextBoxFocused(object sender, RoutedEventArgs e)
        {
            TextBox NameTB = sender as TextBox;
            NameTB.Text = String.Empty;
            NameTB.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            NameTB.GotFocus -= TextBoxFocused;
            if (NameTB == PlanNameTB)
            {
                b_PlanNameClicked = true;
            }
            if (NameTB == PlanDesTB)
            {
                b_PlanDesClicked = true;
            }
        }

        /// <summary>
        /// The time picker is enabled only for scheduled types (index above 0). The weekday panel
        /// shows only for 2 and the month-day panel only for 3.
        /// </summary>
        private void ScheduleTypeSelectCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox SelectCB = sender as ComboBox;
            if (SelectCB.SelectedIndex > 0)
            {
                TimeSettingDTU.IsEnabled = true;
            }
            else
            {
                TimeSettingDTU.IsEnabled = false;
            }

            switch (SelectCB.SelectedIndex)
            {
                case 0:
                    WeekDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    MonthDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 1:
                    WeekDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    MonthDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 2:
                    WeekDayPanel.Visibility = System.Windows.Visibility.Visible;
                    MonthDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 3:
                    WeekDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    MonthDayPanel.Visibility = System.Windows.Visibility.Visible;
                    break;
                default:
                    WeekDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    MonthDayPanel.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Reads the picker value and runs it through the same text format used on save. Nothing it
        /// computes is kept.
        /// </summary>
        private void DTUOnValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DateTimeUpDown dtu = (DateTimeUpDown)sender;
            DateTime x = (DateTime)dtu.Value;
            var y = dtu.Value.Value;
            String dateString = y.ToString("hh:mm tt", CultureInfo.CreateSpecificCulture("en-US"));
            DateTime dateTime = DateTime.ParseExact(dateString, "hh:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decides by comparing the button text with the localized "no security" string. Any other
        /// security option shows the password fields.
        /// </summary>
        private void PWSelectChecked(object sender, RoutedEventArgs e)
        {
            RadioButton EnBtn = sender as RadioButton;
            if (EnBtn.Content.Equals(Application.Current.FindResource("LNoSecurityRequired") as String))
            {
                PWPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                PWPanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Real-time sync and compression cannot both be on. Checking sync clears and locks
        /// compression, and unchecking unlocks it.
        /// </summary>
        private void RealtimeCB_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool)RealtimeCB.IsChecked)
            {
                CompressCB.IsChecked = false;
                CompressCB.IsEnabled = false;
            }else
            {
                CompressCB.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turning compression off also resets security to none and hides the password fields, so a
        /// hidden encrypt choice cannot remain checked.
        /// </summary>
        private void CompressCB_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool)CompressCB.IsChecked)
            {
                RealtimeCB.IsChecked = false;
                RealtimeCB.IsEnabled = false;
                CompressPanel.IsEnabled = true;
            }
            else 
            {
                RealtimeCB.IsEnabled = true;
                NoNeedSecurityBtn.IsChecked = true;
                PWPanel.Visibility = System.Windows.Visibility.Collapsed;
                CompressPanel.IsEnabled = false;
            }

        }

        private void FileItemSelected(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            var aa = item.DataContext;
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Adds picked folders to the sources. A folder already listed is skipped, and listed items
        /// inside a newly added folder are removed because the folder covers them.
        /// </summary>
        private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog fileDialog = new CommonOpenFileDialog();
            fileDialog.Multiselect = true;
            fileDialog.IsFolderPicker = true;
            CommonFileDialogResult result = fileDialog.ShowDialog();
            if (result != CommonFileDialogResult.OK)
            {
                return;
            }
            if (fileDialog.FileNames != null)
            {
                Boolean isExist = false;
                List<BackupItem> DeleteItem;
                foreach (string item in fileDialog.FileNames)
                {
                    isExist = false;
                    // Items to remove are collected first and removed after the loop, because
                    // Items cannot change while it is being enumerated.
                    DeleteItem = new List<BackupItem>();
                    foreach (BackupItem listItem in BackupItemListView.Items)
                    {
                        if (item.Equals(listItem.str_FileName))
                        {
                            isExist = true;
                            break;
                        }
                        else if (IsUnderPath(listItem.str_FileName, item))
                        {
                            DeleteItem.Add(listItem);
                        }
                    }
                    if (!isExist)
                    {
                        BackupItemListView.Items.Add(new BackupItem
                        {
                            str_FileName = item
                        });
                    }

                    if (DeleteItem.Count > 0)
                    {
                        foreach (BackupItem Delete in DeleteItem)
                        {
                            BackupItemListView.Items.Remove(Delete);
                        }   
                    }
                }
            }
            // Starts a fresh background count for the changed list.
            CalculateCountAndSize();
        }

        /// <summary>
        /// Adds picked files unless the same path is listed or a listed folder already contains the
        /// file.
        /// </summary>
        private void AddFileBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog fileDialog = new CommonOpenFileDialog();
            fileDialog.Multiselect = true;
            CommonFileDialogResult result = fileDialog.ShowDialog();
            if (result != CommonFileDialogResult.OK)
            {
                return;
            }
            if (fileDialog.FileNames != null)
            {
                Boolean isExist;
                Boolean isExistPath;
                foreach (string item in fileDialog.FileNames)
                {
                    isExist = false;
                    isExistPath = false;
                    foreach (BackupItem listItem in BackupItemListView.Items)
                    {
                        if (item.Equals(listItem.str_FileName))
                        {
                            isExist = true;
                            break;
                        }
                        else if (IsUnderPath(item, listItem.str_FileName))
                        {
                            isExistPath = true;
                            break;
                        }
                    }
                  
                   if (!isExist && (!isExistPath))
                    {
                        BackupItemListView.Items.Add(new BackupItem
                        {
                            str_FileName = item
                        });
                    }
                }
            }
            CalculateCountAndSize();
        }

        private void DeleteFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItems is copied to an array first, because removing items changes the
            // selection during the loop.
            object[] obj = (object[])BackupItemListView.SelectedItems.Cast<object>().ToArray();
            foreach (object item in obj)
            {
                // Each removal is queued on the dispatcher rather than run inline.
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    BackupItemListView.Items.Remove(item);
                }), null);
            }
        }

        private void CleanAllBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupItemListView.Items.Clear();
        }

        /// <summary>
        /// Case-insensitive prefix test on the parent plus a trailing backslash. For example,
        /// parent "C:\Data" gives prefix "C:\Data\", so "C:\Data\a.txt" matches and
        /// "C:\DataX\a.txt" does not. The parent itself never matches.
        /// </summary>
        private static bool IsUnderPath(String path, String parent)
        {
            String prefix = parent.EndsWith("\\") ? parent : parent + "\\";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts a new count over the current list. A count still running is aborted first so it
        /// cannot post stale totals. The fields are cleared, a loading panel is shown and
        /// SecondNext is disabled until the thread reports back.
        /// </summary>
        void CalculateCountAndSize()
        {
            if (previous_thread != null && previous_thread.IsAlive)
            {
                try
                {
                    previous_thread.Abort();
                }
                catch (Exception vEX)
                {
                    AppLog.LogEX("Cancel Calculate Count&Size Error", vEX.ToString());
                }
            }
            FileCountTB.Text = "";
            FileSizeTB.Text = "";
            LoadingPanel.Visibility = System.Windows.Visibility.Visible;
            SecondNext.IsEnabled = false;
            Thread Calculate_Thread = new Thread(ThreadCalculate);
            previous_thread = Calculate_Thread;
            Calculate_Thread.Start();
        }


        /// <summary>
        /// Runs on a worker thread. It zeroes the shared totals, reads a copy of the list through
        /// Dispatcher.Invoke because the ListView belongs to the UI thread, and posts results back
        /// with BeginInvoke.
        /// </summary>
        public void ThreadCalculate()
        {
            i_fileCount = 0;
            l_filesize = 0;
            Boolean NoAccessibility = false;
            List<BackupItem> backupItem_NoAccess = new List<BackupItem>();
            foreach (BackupItem item in (List<BackupItem>)this.Dispatcher.Invoke(new Func<List<BackupItem>>(() => BackupItemListView.Items.Cast<BackupItem>().ToList())))
            {
                    // Paths that are not existing files are counted as folders, whole trees deep.
                    // Existing files add 1 and their length.
                    if (!File.Exists(item.str_FileName))
                    {
                        // Drive roots go through PathFileCount and PathFileSize, which skip
                        // unreadable top-level folders instead of failing on the whole drive.
                        if (item.str_FileName.Length <= 3)
                        {
                            i_fileCount += PathFileCount(item.str_FileName);
                            l_filesize += PathFileSize(item.str_FileName);
                        }
                        else
                        {
                            try
                            {
                                i_fileCount += Directory.GetFiles(item.str_FileName, "*.*", SearchOption.AllDirectories).Length;
                                l_filesize += Directory.GetFiles(item.str_FileName, "*", SearchOption.AllDirectories).Sum(t => (new FileInfo(t).Length));
                            }
                            catch (Exception vEX)
                            {
                                // Only access-denied failures mark the item for removal. Other
                                // errors are logged and the item stays in the list with nothing
                                // counted for it.
                                if (vEX.ToString().Contains("System.UnauthorizedAccessException"))
                                {
                                    NoAccessibility = true;
                                    backupItem_NoAccess.Add(item);
                                }
                                AppLog.LogEX("Calculate File count&Size Error UnauthorizedAccessException", vEX.ToString());
                            }
                        }
                    }
                    else
                    {
                        i_fileCount += 1;
                        l_filesize += (new System.IO.FileInfo(item.str_FileName)).Length;
                    }
            }
            // Totals go to the UI and the wizard is unlocked. For example, 3 files of 2048 bytes
            // total show "3 file(s)" and "2 KB".
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                FileCountTB.Text = i_fileCount + " file(s)";
                FileSizeTB.Text = GetBytesReadable(l_filesize);
                LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
                SecondNext.IsEnabled = true;
            }), null);

            // After a message, the folders that could not be read are removed from the list. The
            // totals already shown do not include them.
            if (NoAccessibility)
            {
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    System.Windows.Forms.MessageBox.Show(Application.Current.FindResource("MSG_NoAccessBackup") as String);
                    if (backupItem_NoAccess.Count > 0)
                    {
                        foreach (BackupItem Delete in backupItem_NoAccess)
                        {
                            BackupItemListView.Items.Remove(Delete);
                        }
                    }
                    SecondNext.IsEnabled = true;
                }), null);
            }
        }

        /// <summary>
        /// Counts files on a drive root in parts: each top-level folder is counted recursively
        /// inside its own try, then the root's own files are added. One unreadable folder is logged
        /// and adds 0.
        /// </summary>
        public int PathFileCount(String folder)
        {
            int fileCount = 0;
            string[] subFolders = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
            foreach (string subFolder in subFolders)
            {
                try
                {
                    fileCount += Directory.GetFiles(subFolder, "*", SearchOption.AllDirectories).Length;
                }
                catch (Exception vEx)
                {
                    AppLog.LogEX("Path File Count Fail", vEx.ToString());
                }
            }
            // The root's listings are outside any try, so an unreadable root throws to the caller.
            fileCount += Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly).Length;
            return fileCount;
        }

        /// <summary>
        /// Same split walk as PathFileCount, adding file lengths instead of counting files.
        /// </summary>
        public long PathFileSize(String folder)
        {
            long fileSize = 0;
            string[] subFolders = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
            foreach (string subFolder in subFolders)
            {
                try
                {
                    fileSize += Directory.GetFiles(subFolder, "*", SearchOption.AllDirectories).Sum(t => (new FileInfo(t).Length));
                }
                catch (Exception vEx)
                {
                    AppLog.LogEX("Path File size Fail", vEx.ToString());
                }
            }
            fileSize += Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly).Sum(t => (new FileInfo(t).Length));
            return fileSize;
        }

        /// <summary>
        /// Counts every folder under a drive root: all nested folders of each top-level folder plus
        /// the top-level folders themselves. For example, two top folders with three subfolders in
        /// total give 5.
        /// </summary>
        public int PathFolderCount(String folder)
        {
            int folderCount = 0;
            string[] subFolders = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
            foreach (string subFolder in subFolders)
            {
                try
                {
                    folderCount += Directory.GetDirectories(subFolder, "*", SearchOption.AllDirectories).Length;
                }
                catch (Exception vEx)
                {
                    AppLog.LogEX("Path Folder Count Fail", vEx.ToString());
                }
            }
            folderCount += Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly).Length;
            return folderCount;
        }


        /// <summary>
        /// Picks the destination folder. A path equal to a listed source is rejected with a message
        /// and DestTB is not changed.
        /// </summary>
        private void SelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog fileDialog = new CommonOpenFileDialog();
            fileDialog.IsFolderPicker = true;
            CommonFileDialogResult result = fileDialog.ShowDialog();
            if (result != CommonFileDialogResult.OK)
            {
                return;
            }
            if (fileDialog.FileName != null)
            {
                foreach (BackupItem item in BackupItemListView.Items)
                {
                    if (item.str_FileName.Equals(fileDialog.FileName))
                    {
                        MessageBoxHandler.PrepToCenterMessageBoxOnForm(this);
                        System.Windows.MessageBox.Show(Application.Current.FindResource("LSameSourceDestinationFolder") as String + Environment.NewLine + fileDialog.FileName, AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }

                    DestTB.Text = fileDialog.FileName;
            }
        }
        #endregion

        #region Static Functions

        /// <summary>
        /// Formats a byte count in binary units. Each band shifts by ten bits less than its
        /// threshold and then divides by 1024 to keep three decimals. For example, 1,572,864 is at
        /// least 0x100000, so the value becomes 1536 after the shift and 1.5 after the division,
        /// giving "1.5 MB".
        /// </summary>
        public String GetBytesReadable(long i)
        {
            // Get absolute value
            long absolute_i = (i < 0 ? -i : i);
            // Determine the suffix and readable value
            string suffix;
            double readable;
            // Thresholds are tested on the absolute value, while the shifts use the signed value,
            // so a negative count keeps its sign.
            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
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
                // Values under 1024 are shown whole, for example 500 gives "500 B".
                return i.ToString("0 B"); // Byte
            }
            // Divide by 1024 to get fractional value
            readable = (readable / 1024);
            // Return formatted number with suffix
            return readable.ToString("0.### ") + suffix;
        }

        /// <summary>
        /// Reports whether a path exactly matches, ignoring case, one of the optical drive names
        /// from the WMI query. Until that query finishes the list may be empty, and the result is
        /// false.
        /// </summary>
        private bool CheckODD(String SelectPath)
        {
            if (lstr_CDROM.Count > 0)
            {
                foreach (String item in lstr_CDROM)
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
        /// Adds the named property of each object the WMI query returns. A property that cannot be
        /// read is stored as a single space, so there is still one entry per object.
        /// </summary>
        private static void Get_WMI_Info(string strQueryLocation, string strQueryNode, ref List<string> strResult)
        {
            foreach (System.Management.ManagementObject wmi_Driver in new System.Management.ManagementObjectSearcher(strQueryLocation).Get())
            {
                try
                {
                    strResult.Add(wmi_Driver[strQueryNode].ToString());
                }
                catch { strResult.Add(" "); }
            }
        }
        #endregion

        #region CreateShortCut
        /// <summary>
        /// Puts a .lnk file named after the plan on the desktop. It points to the application
        /// executable in the base directory and passes the plan ID as its argument. An existing
        /// shortcut with the same name is replaced when it is saved.
        /// </summary>
        private void CreatePlanShorcut(String PlanName, String ID)
        {
            IWshRuntimeLibrary.WshShell wshShell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortcut;
            shortcut = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + PlanName + ".lnk");
            shortcut.Arguments = ID;
            shortcut.TargetPath = AppDomain.CurrentDomain.BaseDirectory + "\\GarnoVia.exe";
            shortcut.WindowStyle = 1; //Value can be 1=Normal,7=Minimized,3=Maximized
            shortcut.Description = "";
            shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            shortcut.Save();
        }
        #endregion
    }
}
