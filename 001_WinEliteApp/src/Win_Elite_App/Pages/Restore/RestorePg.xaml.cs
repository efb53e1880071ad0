/*
 * Loads the saved backup plans and restores a selected one. LoadPlans reads each plan from the
 * current user's registry, turns its values into localized display strings, and adds a BackupPlan
 * row to the list view through the dispatcher. The list is sorted by last backup time, newest
 * first. RestoreNowBtn_Click takes the selected row and first stops if sync is on. It then takes
 * the drive from the plan's destination, checks that the metadata folder exists, checks the
 * password for encrypted plans, and opens a modal dialog hosting RestorePlanWindow.
 * s_CurrentDrive, strLastDoTime and the parameters dictionary are instance state shared across
 * these steps, and s_CurrentDrive must be set before CheckIDBackupExist or LoadDrivePlanList
 * builds its paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;


namespace Win_Elite_App.Pages.Restore
{
    /// <summary>
    /// A plan's registry Result: 0 not run yet, 1 last backup completed, 2 it failed.
    /// </summary>
    public enum RunningResultType { NOTRUNNING, COMPLETED, FAILED }

    public partial class RestorePg : UserControl
    {
        /// <summary>
        /// Reference to the host window; nothing in this class assigns or reads it.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// One list row. Every display value is a ready-made string, so the view only binds to it.
        /// bOTB marks the plan whose name equals the OTB name stored in Setting.ini. s_EncryptKey
        /// keeps the stored key that the typed password's hash must match before a restore.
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
            public string s_EncryptKey { get; set; }
            public string sRealtimeBackup { get; set; }
            public string sID { get; set; }
        }
        /// <summary>
        /// Returns the same list instance as _BackupPlanData, so callers see any later change to
        /// that list.
        /// </summary>
        public List<BackupPlan> BackupPlanData => _BackupPlanData;
        public List<BackupPlan> _BackupPlanData = new List<BackupPlan>();
        /// <summary>
        /// Setting.ini in the application's base directory; this page reads only the OTB plan name
        /// from it.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");


        /// <summary>
        /// Every key in the per-plan .ini files is read from this one section.
        /// </summary>
        public const string INI_SECTION = "Task Info";

        public CheckBox CheckBoxTest;

        /// <summary>
        /// Drive root such as "E:\" taken from the first three characters of a plan's destination.
        /// It stays empty until a restore click finds a destination of at least three characters.
        /// While empty, Path.Combine yields a relative ".EliteMeta\..." path that resolves against
        /// the working directory.
        /// </summary>
        public string s_CurrentDrive = string.Empty;

        /// <summary>
        /// Analytics fields passed by ref to every GA4 call, so keys added in one step are still
        /// present when a later event in the same page instance is sent.
        /// </summary>
        private Dictionary<string, string> parameters = new Dictionary<string, string>();
        /// <summary>
        /// Last backup time read at restore time and passed to RestorePlanWindow. If the plan's
        /// registry key can't be opened, it keeps the value from the previous click.
        /// </summary>
        private string strLastDoTime = "";

        /// <summary>
        /// Holds a single drive string for binding.
        /// </summary>
        public class DiskDrive
        {
            public string str_Drive { get; set; }
        }

        /// <summary>
        /// Static trackers shared by every RestorePg; each new page instance replaces them.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;


        /// <summary>
        /// Static so the Cancel button's handler, created inside the click method, can set
        /// DialogResult on the dialog it belongs to and close it.
        /// </summary>
        public static ModernDialog rsNowDialog;

        public RestorePg()
        {
            // DataContext is set to the page itself so XAML bindings resolve against its public
            // members, such as BackupPlanData.
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            GA4tracker = new GoogleTracker_GA4();
            this.DataContext = this;
        }

        private void LoadDriveList()
        {
        }

        private void AutoSelectExternalDrive()
        {
        }

        /// <summary>
        /// Rebuilds the list from the registry. Items are cleared first, so calling this again, as
        /// the Loaded handler does, gives no duplicates. CreateSubKey creates the plan key when it
        /// is missing, so a first run just yields no rows. Any exception ends the whole loop, but
        /// rows already queued on the dispatcher are still added.
        /// </summary>
        private void LoadPlans()
        {
            try
            {
                this.BackupPlanListView.Items.Clear();

                RegistryKey rk_BPInfo = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan");
                foreach (var rk_name in rk_BPInfo.GetSubKeyNames())
                {
                    // The OTB name is read from Setting.ini again on every plan.
                    string OTBName = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey); ;
                    bool OTB = false;
                    string ScheduleTip = "";
                    OTB = false;
                    {
                        RegistryKey rk = rk_BPInfo.OpenSubKey(rk_name);
                        // A subkey without a string Name value is skipped entirely and produces no
                        // row.
                        string PlanName = rk.GetValue("Name") as string;

                        if (PlanName != null)
                        {
                            if (PlanName.Equals(OTBName))
                            {
                                OTB = true;
                            }
                            string Description = rk.GetValue("Description") as string;
                            string LastDoTime = rk.GetValue("LastBackupTime") as string;

                            string LastStatus;
                            // Result is unboxed straight to int, so it must be a DWORD. If it is
                            // missing, the null unbox throws, the outer catch logs it, and the
                            // remaining plans are not loaded. 0, 1 and 2 map to empty, completed
                            // and failed, and any other number shows as empty.
                            switch ((int)rk.GetValue("Result"))
                            {
                                case (int)RunningResultType.NOTRUNNING: LastStatus = ""; break;
                                case (int)RunningResultType.COMPLETED: LastStatus = Win_Elite_App.Resources.Resources.LCompleted; break;
                                case (int)RunningResultType.FAILED: LastStatus = Win_Elite_App.Resources.Resources.LFailed; break;
                                default: LastStatus = ""; break;
                            }

                            // FileCount and FolderCount are shown as stored. FileSize must be a
                            // QWORD, because the cast to long fails on a DWORD, and SizeConverter
                            // turns it into readable text.
                            string FileCount = rk.GetValue("FileCount").ToString();
                            string FolderCount = rk.GetValue("FolderCount").ToString();
                            string FileSize = SizeConverter.GetBytesReadable((long)(rk.GetValue("FileSize")));

                            string Destination = rk.GetValue("Destination") as string;

                            string Schedule;
                            // ScheduleType 0 means none, 1 daily, 2 weekly and 3 monthly, and any
                            // other number shows as none. For example, t = 2 with ScheduleTime
                            // "08:00" gives LEveryWeek + " @ 08:00".
                            int t = (int)rk.GetValue("ScheduleType");
                            string d = rk.GetValue("ScheduleDayOfWeek") as string;
                            string m = rk.GetValue("ScheduleDayOfMonth") as string;
                            switch (t)
                            {
                                case 0: Schedule = Win_Elite_App.Resources.Resources.LNone; ScheduleTip = ""; break;
                                case 1: Schedule = Win_Elite_App.Resources.Resources.LEveryday + " @ " + rk.GetValue("ScheduleTime"); break;
                                case 2: Schedule = Win_Elite_App.Resources.Resources.LEveryWeek + " @ " + rk.GetValue("ScheduleTime"); break;
                                case 3: Schedule = Win_Elite_App.Resources.Resources.LEveryMonth + " @ " + rk.GetValue("ScheduleTime"); break;
                                default: Schedule = Win_Elite_App.Resources.Resources.LNone; ScheduleTip = ""; break;
                            }

                            string Compress;
                            // Only a stored 1 shows as yes; any other integer shows as no.
                            if ((int)(rk.GetValue("Compress")) == 1)
                            {
                                Compress = Win_Elite_App.Resources.Resources.LYes;
                            }
                            else
                            {
                                Compress = Win_Elite_App.Resources.Resources.LNo;
                            }

                            string Encrypt;
                            string Encrypt_Key;
                            // The stored key travels with the row only when Encrypt is 1, and the
                            // restore click compares the password hash against it.
                            if ((int)(rk.GetValue("Encrypt")) == 1)
                            {
                                Encrypt = Win_Elite_App.Resources.Resources.LYes;
                                Encrypt_Key = rk.GetValue("EncryptKey") as string;
                            }
                            else
                            {
                                Encrypt = Win_Elite_App.Resources.Resources.LNo;
                                Encrypt_Key = "";
                            }

                            string RealtimeBackup;
                            if ((int)(rk.GetValue("RealtimeSync")) == 1)
                            {
                                RealtimeBackup = Win_Elite_App.Resources.Resources.LYes;
                            }
                            else
                            {
                                RealtimeBackup = Win_Elite_App.Resources.Resources.LNo;
                            }

                            // rk.Name is the key's full path, so GetFileNameWithoutExtension keeps
                            // the text after the last backslash and drops anything after a final
                            // dot. For example, "...\BackupPlan\abc.1" becomes "abc".
                            string ID = Path.GetFileNameWithoutExtension(rk.Name);

                            // Each iteration's locals are captured separately, so every queued
                            // action adds its own plan's values.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.BackupPlanListView.Items.Add(new BackupPlan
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
                                    s_EncryptKey = Encrypt_Key,
                                    sRealtimeBackup = RealtimeBackup,
                                    sID = ID
                                });
                                // The sort is cleared and added again after each insert. It
                                // compares the sLastDoTime text, so the order is chronological
                                // only if the stored time format sorts that way as text.
                                this.BackupPlanListView.Items.SortDescriptions.Clear();
                                this.BackupPlanListView.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("sLastDoTime", System.ComponentModel.ListSortDirection.Descending));
                                this.BackupPlanListView.Items.Refresh();
                            }));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AppLog.LogEX("Restore Page Load BackupPlans Error", exc.ToString());
            }

            // Queued after all row additions at the same priority, so the count it checks includes
            // them. The add-task panel shows only when no plan was loaded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.BackupPlanListView.Items.Count == 0)
                {
                    this.AddTaskGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    this.AddTaskGrid.Visibility = Visibility.Hidden;
                }
            }));
        }
        private void BackupPlanLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Restore flow: log the click, refuse while sync is active, require a selection, derive
        /// the drive, set Copying, confirm the metadata exists, verify the password if the plan is
        /// encrypted, then show the restore dialog until it closes. Copying is cleared on every
        /// return after it is set.
        /// </summary>
        private void RestoreNowBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Restore, null, null);
            parameters.Add(EventParameter.Value, Value.Restore);
            GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters, null);

            RestorePlanWindow rsNow;

            // Returns before Copying is set, so there is nothing to reset on this path.
            if (global_var.bUseSync)
            {
                using (RegistryKey rkSync = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync"))
                {
                    if (rkSync != null)
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_pleaseStopSync);
                        return;
                    }
                }
            }

            // SelectedItem is null when no row is selected, and the cast keeps that null.
            BackupPlan curPlan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (curPlan == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectABackupCopy);
                parameters.Add(EventParameter.Result, Result.Fail);
                parameters.Add(EventParameter.Reason, "Restore-" + Win_Elite_App.Resources.Resources.MSG_PleaseSelectABackupCopy);
                GA4tracker.trackEventAsync(EventName.RestoreResult, ref parameters, null);
                return;
            }

            AppLog.LogCrash("Plan Name: " + curPlan.sPlanName + "\r\nDestination: " + curPlan.sDestination + "\r\nFolder Counts: " + curPlan.sFolderCount + "\r\nFile Counts: " + curPlan.sFileCount + "\r\nFile Size: " + curPlan.sFileSize +
                    "\r\nCompress: " + curPlan.sCompress + "\r\nEncrypt: " + curPlan.sEncrypt + "\r\n");

            // Example: "E:\Backups" gives "E:\". An empty or shorter destination leaves the
            // previous s_CurrentDrive in place.
            if (!string.IsNullOrEmpty(curPlan.sDestination) && curPlan.sDestination.Length >= 3)
                s_CurrentDrive = curPlan.sDestination.Substring(0, 3);
            
            // while restoring, FuncIconUpdate must not run
            ((App)Application.Current).Copying = true;




            //file is exist
            if (CheckIDBackupExist(curPlan.sID))
            {
				
				// read the last backup time from the plan's registry entry
				using (RegistryKey plan_reg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + curPlan.sID))
				{
					// If the plan's key is missing, the password step is skipped and strLastDoTime
					// keeps its earlier value.
					if (plan_reg != null)
					{
						strLastDoTime = Convert.ToString(plan_reg.GetValue("LastBackupTime"));

						int iEncrypt = 0;

						// Read as an object and unboxed only when present, so a missing Encrypt
						// value counts as 0 here instead of throwing.
						Object oEncrypt = plan_reg.GetValue("Encrypt");

						if (oEncrypt != null)
						{
							iEncrypt = (int)oEncrypt;
						}

						if (iEncrypt == 1)
						{
							// ask for the plan's password
							String inputPW = MessageDialog.MessageDialogwith1PWOKCancel(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LpleaseEnterPassword);
							// the stored key is generated in key gen state 1
							String RedVerResult = TextEncrypt.MD5Hasher(inputPW, 1);
							bool isPWcorrect = false;
							// The stored key in the row was read when the list was loaded, so a
							// password changed afterwards is checked against that earlier key.
							if (curPlan.s_EncryptKey == RedVerResult)
							{
								isPWcorrect = true;
							}

							if (!isPWcorrect)
							{
								MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch);
								parameters.Add(EventParameter.Result, Result.Fail);
								parameters.Add(EventParameter.Reason, "Restore-" + Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch);
								GA4tracker.trackEventAsync(EventName.RestoreResult, ref parameters, null);
								// restore finished, FuncIconUpdate may run again
								((App)Application.Current).Copying = false;
								// Leaves without opening the dialog, after Copying has been
								// cleared.
								return;
							}
						}
					}

				}

								
				// The restore window gets the plan ID, the drive root and the last backup time,
				// and the dialog sizes itself to fit that content.
				rsNow = new RestorePlanWindow(curPlan.sID, s_CurrentDrive, strLastDoTime);
				rsNowDialog = new ModernDialog
				{
					Title = Win_Elite_App.Resources.Resources.LRestore,
					Content = rsNow,                    
					SizeToContent = System.Windows.SizeToContent.WidthAndHeight
				};
				// The dialog's only button. Its style is based on the "PawButton" resource, and
				// FindResource throws if that key can't be found.
				var btnClose_rsNowDialog = new Button 
				{
					Content = Win_Elite_App.Resources.Resources.LCancel,
					Style = new Style(typeof(Button), FindResource("PawButton") as Style)
				};
				// If the restore has finished, it ends the restore process and closes with
				// DialogResult true. Otherwise it cancels the running process when one exists,
				// closes with false and sends a cancel result event.
				btnClose_rsNowDialog.Click += (ss, ee) =>
				{
					if (rsNow.IsRestoreFinished == true)
					{
                        rsNow.rs_process.Exit();
                        rsNowDialog.DialogResult = true;
					}
					else
					{
						if (rsNow.rs_process != null)
							rsNow.rs_process.RestoreCanceled();
						rsNowDialog.DialogResult = false;
						parameters.Add(EventParameter.Result, Result.Cancel);
						GA4tracker.trackEventAsync(EventName.RestoreResult, ref parameters, null);
					}
					rsNowDialog.Close();
				};


				rsNowDialog.Buttons = new Button[] {
                    btnClose_rsNowDialog,
                };


				// Blocks until the dialog closes, so Copying is cleared only after the restore
				// window is gone.
				rsNowDialog.ShowDialog();


            }//if (CheckIDBackupExist(curPlan.sID))
            else
            {
                // Reached when the plan's metadata folder or its .ini file is missing on the
                // derived drive.
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_CannotFindBackupFiles);
                parameters.Add(EventParameter.Result, Result.Fail);
                parameters.Add(EventParameter.Reason, "Restore-" + Win_Elite_App.Resources.Resources.MSG_CannotFindBackupFiles);
                GA4tracker.trackEventAsync(EventName.RestoreResult, ref parameters, null);
            }
            // restore finished, FuncIconUpdate may run again
            ((App)Application.Current).Copying = false;
        }
        /// <summary>
        /// Builds "&lt;drive&gt;\.EliteMeta\Data\&lt;ID&gt;" and returns true only when that folder
        /// exists and directly holds at least one .ini file; subfolders are not searched. For
        /// example, "E:\" and "abc" give "E:\.EliteMeta\Data\abc".
        /// </summary>
        private bool CheckIDBackupExist(string ID)
        {
            string s_FilePath = Path.Combine(this.s_CurrentDrive, ".EliteMeta", "Data", ID);

            //check ID folder is exist or not, and check if there's ini file in ID folder
            if (Directory.Exists(s_FilePath))
            {
                DirectoryInfo dir_source = new DirectoryInfo(s_FilePath);
                FileInfo[] file_Source = dir_source.GetFiles("*.ini");

                if (file_Source.Length == 0)
                    return false;
                else
                    return true;
            }

            return false;
        }
        private void SelectDrive_Change(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// Builds the same rows from the .ini files in "&lt;drive&gt;\.EliteMeta\Info" instead of
        /// the registry. In these rows the last-time field holds a localized label, not the time
        /// itself, and no encryption key is set. It does not update AddTaskGrid.
        /// </summary>
        private void LoadDrivePlanList()
        {
            try
            {
                this.BackupPlanListView.Items.Clear();

                // GetFiles throws when the Info folder does not exist, and the catch below logs it
                // and leaves the list empty.
                DirectoryInfo info_dir_source = new DirectoryInfo(Path.Combine(s_CurrentDrive, ".EliteMeta", "Info"));
                FileInfo[] files_source = info_dir_source.GetFiles("*.ini");


                foreach (var file_source in files_source)
                {
                    RWIni riPlan = new RWIni(file_source.FullName);

                    string OTBName = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey);
                    bool OTB = false;
                    string ScheduleTip = "";

                    string PlanName = riPlan.ReadValue(RestorePg.INI_SECTION, "Name");
                    if (PlanName != null)
                    {
                        if (PlanName.Equals(OTBName))
                        {
                            OTB = true;
                        }
                        string Description = riPlan.ReadValue(RestorePg.INI_SECTION, "Description");
                        string LastDoTime;

                        // hint for plans that were never backed up
                        if (riPlan.ReadValue(RestorePg.INI_SECTION, "LastBackupTime").Equals(""))
                        {
                            LastDoTime = Win_Elite_App.Resources.Resources.LDidNotBackupYet;
                        }
                        else
                        {
                            LastDoTime = Win_Elite_App.Resources.Resources.LLastBackupTime;
                        }

                        string LastStatus;
                        // Convert.ToInt32 returns 0 for null but throws on empty or non-numeric
                        // text, and that throw ends loading of the remaining files.
                        switch (Convert.ToInt32(riPlan.ReadValue(RestorePg.INI_SECTION, "Result")))
                        {
                            case (int)RunningResultType.NOTRUNNING: LastStatus = ""; break;
                            case (int)RunningResultType.COMPLETED: LastStatus = Win_Elite_App.Resources.Resources.LCompleted; break;
                            case (int)RunningResultType.FAILED: LastStatus = Win_Elite_App.Resources.Resources.LFailed; break;
                            default: LastStatus = ""; break;
                        }

                        string FileCount = riPlan.ReadValue(RestorePg.INI_SECTION, "FileCount");
                        string FolderCount = riPlan.ReadValue(RestorePg.INI_SECTION, "FolderCount");
                        string FileSize = SizeConverter.GetBytesReadable(Convert.ToInt64(riPlan.ReadValue(RestorePg.INI_SECTION, "FileSize")));

                        string Destination = riPlan.ReadValue(RestorePg.INI_SECTION, "Destination");

                        string Schedule;
                        int t = Convert.ToInt32(riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleType"));
                        string d = riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleDayOfWeek");
                        string m = riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleDayOfMonth");
                        switch (t)
                        {
                            case 0: Schedule = Win_Elite_App.Resources.Resources.LNone; ScheduleTip = ""; break;
                            case 1: Schedule = Win_Elite_App.Resources.Resources.LEveryday + " @ " + riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleTime"); break;
                            case 2: Schedule = Win_Elite_App.Resources.Resources.LEveryWeek + " @ " + riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleTime"); break;
                            case 3: Schedule = Win_Elite_App.Resources.Resources.LEveryMonth + " @ " + riPlan.ReadValue(RestorePg.INI_SECTION, "ScheduleTime"); break;
                            default: Schedule = Win_Elite_App.Resources.Resources.LNone; ScheduleTip = ""; break;
                        }

                        string Compress;
                        if (Convert.ToInt32(riPlan.ReadValue(RestorePg.INI_SECTION, "Compress")) == 1)
                        {
                            Compress = Win_Elite_App.Resources.Resources.LYes;
                        }
                        else
                        {
                            Compress = Win_Elite_App.Resources.Resources.LNo;
                        }

                        string Encrypt;
                        if (Convert.ToInt32(riPlan.ReadValue(RestorePg.INI_SECTION, "Encrypt")) == 1)
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LYes;
                        }
                        else
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LNo;
                        }

                        string RealtimeBackup;
                        if (Convert.ToInt32(riPlan.ReadValue(RestorePg.INI_SECTION, "RealtimeSync")) == 1)
                        {
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LYes;
                        }
                        else
                        {
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LNo;
                        }

                        // The ID comes from the file's own ID key rather than from the file name.
                        string ID = riPlan.ReadValue(RestorePg.INI_SECTION, "ID");
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.BackupPlanListView.Items.Add(new BackupPlan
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
                            this.BackupPlanListView.Items.SortDescriptions.Clear();
                            this.BackupPlanListView.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("sLastDoTime", System.ComponentModel.ListSortDirection.Descending));
                            this.BackupPlanListView.Items.Refresh();
                        }));
                    }
                }
            }
            catch (Exception exc)
            {
                AppLog.LogEX("Restore Page Load BackupPlans Error", exc.ToString());
            }
        }
        private void ReScanDrive_Click(object sender, RoutedEventArgs e)
        {
        }
        
       
        #region StartInitial
        /// <summary>
        /// Loaded can fire each time the page enters the visual tree, and LoadPlans clears the list
        /// first, so each load rebuilds it. The separator line marks the start of this page in the
        /// crash log.
        /// </summary>
        private void RestorePgLoaded(object sender, RoutedEventArgs e)
        {
            AppLog.LogCrash("===============================================================================\r\n[RestorePg]");

            try
            {
                LoadPlans();
            }
            catch (Exception exc)
            {
                AppLog.LogEX("Restore Loaded Error", exc.ToString());
            }
        }
        #endregion

        #region EventHandler
        private void ShowHideDetails(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the first DataGridRow and
            // toggles its details. If there is no row ancestor, nothing changes.
            for (Visual v = sender as Visual; v != null; v = VisualTreeHelper.GetParent(v) as Visual)
            {
                if (v is DataGridRow)
                {
                    var row = (DataGridRow)v;
                    row.DetailsVisibility = row.DetailsVisibility == Visibility.Visible
                        ? Visibility.Collapsed : Visibility.Visible;
                    break;
                }
            }
        }
        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion


        /// <summary>
        /// Passes control to the shared LoremIpsumList instance's gobackup; nothing on this page
        /// changes.
        /// </summary>
        private void AddTaskButton_Click(object sender, RoutedEventArgs e)
        {
            Win_Elite_App.Content.LoremIpsumList ipsumList = Win_Elite_App.Content.LoremIpsumList.Current;
            ipsumList.gobackup();
        }

		/// <summary>
		/// Runs for each templated panel as it loads, and looks up three named text blocks in its
		/// namescope. An empty last-time text hides the "last backed up on" block; otherwise the
		/// "not yet" block is hidden, so only one of the two shows.
		/// </summary>
		private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
			StackPanel sp1 = sender as StackPanel;

			TextBlock tb2 = sp1.FindName("tbNotYet") as TextBlock;
			TextBlock tb3 = sp1.FindName("tbLastBackOn") as TextBlock;
			TextBlock tb1 = sp1.FindName("tbLastDoTime")as TextBlock;
            if (string.IsNullOrEmpty(tb1.Text))
                tb3.Visibility = Visibility.Collapsed;
            else
                tb2.Visibility = Visibility.Collapsed;

		}
    }
}
