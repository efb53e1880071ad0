/*
 * Shows the current user's backup plans, read from one registry subkey per plan, as rows in a list
 * view, and lets the user run, edit or delete them. Each row has one action button whose label and
 * meaning come from iTaskState, and BackupNowBtn_Click dispatches on that state to a backup,
 * DoBackupTaskEdit or DoBackupDeleteEdit. Plans with RealtimeSync set to 1 get a BackupProcess
 * watcher in the static BackupProcessList, which ReGetRealTimeBackupPlans disposes and rebuilds.
 * The add, edit and delete paths change the registry through other windows or directly, then call
 * LoadPlans and ReGetRealTimeBackupPlans so the rows and the watchers match the stored plans
 * again.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using FirstFloor.ModernUI.Presentation;

namespace Win_Elite_App.Pages.Backup
{
    /// <summary>
    /// Interaction logic for BackupPg.xaml
    /// </summary>
    public partial class BackupPg : UserControl
    {
        /// <summary>
        /// Sets DataContext to the page itself so XAML bindings resolve against its public members
        /// such as BackupPlanData. The two trackers are static fields, so constructing another page
        /// replaces them for every caller.
        /// </summary>
        public BackupPg()
        {
            this.InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            GA4tracker = new GoogleTracker_GA4();

            DataContext = this;
        }

        public MainWindow _mainWindow;
        private Grid backupself;
        /// <summary>
        /// Returns the same list object as _BackupPlanData; LoadPlans adds rows to
        /// BackupPlanListView.Items rather than to this list.
        /// </summary>
        public List<BackupPlan> BackupPlanData
        {
            get {
                return _BackupPlanData;
            }
        }

        public List<BackupPlan> _BackupPlanData = new List<BackupPlan>();
        /// <summary>
        /// The realtime watchers, one list for the program: those started with it and those the
        /// page replaces.
        /// </summary>
        public static List<BackupProcess> BackupProcessList = new List<BackupProcess>();
        /// <summary>
        /// The INI file sits in the application base directory; the plan name stored under
        /// global_var.IniOTBSection and IniOTBKey decides which row LoadPlans marks with bOTB.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + @"\Setting.ini");

        public CheckBox CheckBoxTest;

        /// <summary>
        /// Static, so every page instance and every backup path reports through the same tracker
        /// objects.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;
        /// <summary>
        /// One dictionary shared by all analytics calls on this page; each call adds its key and
        /// passes the dictionary by ref to the GA4 tracker.
        /// </summary>
        private Dictionary<string, string> parameters = new Dictionary<string, string>();

        /// <summary>
        /// The progress dialog of the backup currently shown, static so the cancel handlers and
        /// other code reach the same instance.
        /// </summary>
        public static ModernDialog bkNowDialog;
        /// <summary>
        /// Set only by a cancel button handler: true when pressed after the backup finished, false
        /// when pressed during it. If the dialog closes some other way, the previous value stays,
        /// and ShortCutTriggerBackup reports on that value.
        /// </summary>
        public static bool bbkNowDialogResult;

        /// <summary>
        /// Stored as int but always one of the TaskState values; LoadPlans uses it to label each
        /// new row's button, and BackupNowBtn_Click uses it to pick what the button does.
        /// </summary>
        public int iTaskState = (int)TaskState.TSBackup;
        private enum TaskState
        {
            TSBackup = 0,
            TSDelete = 1,
            TSEdit = 2
        };

        /// <summary>
        /// One list row built by LoadPlans from a plan's registry values, already formatted for
        /// display. Only sTaskAction raises PropertyChanged, so relabelling existing rows updates
        /// at once, while changes to other properties such as bOTB show only after Items.Refresh.
        /// </summary>
        public class BackupPlan : INotifyPropertyChanged
        {
            private string str_sTaskAction;

            public bool bOTB { get; set; }
            public string sPlanName { get; set; }
            public string sDescription { get; set; }
            public string sLastDoTime { get; set; }
            public string sLastStatus { get; set; }
            /// <summary>
            /// Holds "0", "1", "2" or "-1" as text; StackPanel_Loaded_1 parses it back to pick the
            /// completed or failed label.
            /// </summary>
            public string iLastStatus { get; set; }
            public string sFileCount { get; set; }
            public string sFolderCount { get; set; }
            public string sFileSize { get; set; }
            public string sDestination { get; set; }
            public string sSchedule { get; set; }
            public string sScheduleTip { get; set; }
            public string sCompress { get; set; }
            public string sEncrypt { get; set; }
            /// <summary>
            /// Holds the stored EncryptKey value, or "" for plans without encryption;
            /// DoBackupTaskEdit compares the hash of the entered password against it.
            /// </summary>
            public string s_EncryptKey { get; set; }
            public string sRealtimeBackup { get; set; }
            /// <summary>
            /// The plan's registry subkey name, used to reopen, edit, run and delete that plan.
            /// </summary>
            public string sID { get; set; }
            public string sDisplayedImage { get; set; }

            public string sTaskAction
            {
                get { return str_sTaskAction; }
                set
                {
                    str_sTaskAction = value;
                    // Raising the event after storing the value lets the bound button text follow
                    // mode changes without rebuilding the list.
                    OnPropertyChanged(new PropertyChangedEventArgs("sTaskAction"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                // No subscribers means no bindings to notify, so the event is skipped.
                if (PropertyChanged != null)
                    PropertyChanged(this, e);
            }
        }

        public void RefreshPlans()
        {
        }

        //==============================================
        // Load all backup plans
        //==============================================
        public void LoadPlans()
        {
            // Rebuilds every row from the registry: clears the list, then reads each plan subkey
            // and queues one row per plan that has a Name value. Numeric values are unboxed
            // straight to int or long, so a missing value or one of another registry type throws,
            // stops the loop and lands in the catch; rows already queued for earlier plans are
            // still added.
            try
            {
                BackupPlanListView.Items.Clear();

                RegistryKey bpRootKey = null;

                // CreateSubKey opens the key or creates it, so on a first run the loop sees no
                // subkeys instead of getting null.
                bpRootKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");


                foreach (string bpp in bpRootKey.GetSubKeyNames())
                {
                    string Description;
                    string LastDoTime;
                    string LastStatus;
                    string iLastStatus;
                    string FileCount;
                    string FolderCount;
                    string FileSize;
                    string Destination;
                    string Schedule;
                    string Compress;
                    string Encrypt;
                    string Encrypt_Key;
                    string RealtimeBackup;
                    string ID;
                    string DisplayedImage;
                    string sTaskActionState;

                    // Read once per plan; a plan whose Name equals this stored text gets bOTB set.
                    string sValueName = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey);
                    bool OTB = false;

                    string ScheduleTip = "";
                    OTB = false;

                    RegistryKey OneKey = bpRootKey.OpenSubKey(bpp);

                    // Subkeys without a Name string value produce no row.
                    String PlanName = OneKey.GetValue("Name") as String;
                    if (PlanName != null)
                    {
                        if (PlanName.Equals(sValueName)) { OTB = true; }

                        Description = OneKey.GetValue("Description") as String;

                        LastDoTime = OneKey.GetValue("LastBackupTime") as String;

                        int iResult;
                        // Result 1 gives the completed text and "1", 2 the failed text and "2", 0
                        // an empty text and "0"; any other value, such as 7, gives an empty text
                        // and "-1".
                        iResult = (int)OneKey.GetValue("Result");
                        switch (iResult)
                        {
                            case 0:
                                LastStatus = "";
                                iLastStatus = "0";
                                break;
                            case 1:
                                LastStatus = Win_Elite_App.Resources.Resources.LCompleted; //"Completed"
                                iLastStatus = "1";
                                break;
                            case 2:
                                LastStatus = Win_Elite_App.Resources.Resources.LFailed; //"Failed"
                                iLastStatus = "2";
                                break;
                            default:
                                LastStatus = "";
                                iLastStatus = "-1";
                                break;
                        }

                        // FileCount and FolderCount accept any value type through ToString, but
                        // FileSize must be stored as a 64-bit value because unboxing to long needs
                        // that exact type.
                        FileCount = OneKey.GetValue("FileCount").ToString();
                        FolderCount = OneKey.GetValue("FolderCount").ToString();
                        FileSize = SizeConverter.GetBytesReadable((long)OneKey.GetValue("FileSize"));

                        Destination = OneKey.GetValue("Destination") as String;

                        int iSchedule_type;
                        String strDayOfWeek;
                        String strDayOfMonth;
                        // Types 1 to 3 join the schedule label, " @ " and the ScheduleTime value,
                        // so type 1 with "08:00" gives the everyday label followed by " @ 08:00";
                        // a missing ScheduleTime leaves just the label and " @ ". Every other type
                        // shows the none label, and ScheduleTip stays "" in every branch.
                        iSchedule_type = (int)OneKey.GetValue("ScheduleType");
                        strDayOfWeek = OneKey.GetValue("ScheduleDayOfWeek") as String;
                        strDayOfMonth = OneKey.GetValue("ScheduleDayOfMonth") as String;
                        switch (iSchedule_type)
                        {
                            case 0:
                                Schedule = Win_Elite_App.Resources.Resources.LNone; //"None";
                                ScheduleTip = "";//"No Schedule";
                                break;
                            case 1:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryday + " @ " + OneKey.GetValue("ScheduleTime")?.ToString();//"Everyday";
                                break;
                            case 2:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryWeek + " @ " + OneKey.GetValue("ScheduleTime")?.ToString();//"Every Week";
                                break;
                            case 3:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryMonth + " @ " + OneKey.GetValue("ScheduleTime") ?.ToString();//"Every Month";
                                break;
                            default:
                                Schedule = Win_Elite_App.Resources.Resources.LNone; //"None";
                                ScheduleTip = "";//"No Schedule";
                                break;
                        }

                        int iCompress;
                        // Only a stored 1 counts as yes here and for Encrypt and RealtimeSync
                        // below; any other number shows no.
                        iCompress = (int)OneKey.GetValue("Compress");
                        if (iCompress == 1)
                            Compress = Win_Elite_App.Resources.Resources.LYes;
                        else
                            Compress = Win_Elite_App.Resources.Resources.LNo;

                        int iEncrypt;
                        // EncryptKey is read only for encrypted plans, so unencrypted rows carry
                        // "" as their key.
                        iEncrypt = (int)OneKey.GetValue("Encrypt");
                        if (iEncrypt == 1)
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LYes;
                            Encrypt_Key = OneKey.GetValue("EncryptKey") as String;
                        }
                        else
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LNo;
                            Encrypt_Key = "";
                        }

                        int iRealtimeBackup;
                        iRealtimeBackup = (int)OneKey.GetValue("RealtimeSync");
                        if (iRealtimeBackup == 1)
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LYes;
                        else
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LNo;

                        // OneKey.Name is the full path ending in the subkey name, and
                        // GetFileNameWithoutExtension keeps the part after the last backslash and
                        // drops anything from its last dot, so a subkey "plan.1" gives the ID
                        // "plan".
                        ID = Path.GetFileNameWithoutExtension(OneKey.Name);

                        // for displayed image
                        if (LastStatus == "")
                        {
                            if (iEncrypt==1)
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_lock_grey.png";
                            } else
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_grey.png";
                            }
                            
                        }
                        else if (LastStatus == Win_Elite_App.Resources.Resources.LCompleted) //"Completed")
                        {
                            if (iEncrypt == 1)
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_lock_green.png";
                            } else
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_green.png";
                            }
                           
                        }
                        else if (LastStatus == Win_Elite_App.Resources.Resources.LFailed) //"Failed")
                        {
                            if (iEncrypt == 1)
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_lock_red.png";
                            } else
                            {
                                DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_red.png";
                            }
                        }
                        else
                        {
                            DisplayedImage = "/GarnoVia;component/Images/backup_png/ic_backup_grey.png";
                        }

                        // for Right bnt
                        sTaskActionState = Win_Elite_App.Resources.Resources.LBackupNow;
                        if (iTaskState == (int)TaskState.TSDelete)
                            sTaskActionState = Win_Elite_App.Resources.Resources.LDelete;
                        else if (iTaskState == (int)TaskState.TSEdit)
                            sTaskActionState = Win_Elite_App.Resources.Resources.LEdit;

                        // The row is queued on the dispatcher, so it appears only after this
                        // method returns; callers that check Items.Count after LoadPlans queue
                        // that check too, so it runs after these adds. The locals are declared
                        // inside the loop, so each queued lambda captures that plan's own values.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BackupPlanListView.Items.Add(new Pages.Backup.BackupPg.BackupPlan
                            {
                                bOTB = OTB,
                                sPlanName = PlanName,
                                sDescription = Description,
                                sLastDoTime = LastDoTime,
                                sLastStatus = LastStatus,
                                iLastStatus = iLastStatus,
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
                                sID = ID,
                                sDisplayedImage = DisplayedImage,
                                sTaskAction = sTaskActionState
                            });

                            // The sort is reset after every add and orders by the sLastDoTime
                            // text, newest first only as far as the stored time strings compare
                            // that way.
                            BackupPlanListView.Items.SortDescriptions.Clear();
                            BackupPlanListView.Items.SortDescriptions.Add(
                                new System.ComponentModel.SortDescription("sLastDoTime",
                                    System.ComponentModel.ListSortDirection.Descending));
                            BackupPlanListView.Items.Refresh();
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.LogEX("Load Backup Plan Fail", e.ToString());
            }
        }

        private void BackupPlanLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// A System.Timers.Timer fires on a thread-pool thread, which is why its handler goes
        /// through the dispatcher before touching the list view.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// On the UI thread, clears the global flag before reloading, so one raised flag causes one
        /// LoadPlans call however often the timer fires.
        /// </summary>
        public void _timerHandler(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (global_var.bNewRealtimeBackupPassBackupPage)
                {
                    global_var.bNewRealtimeBackupPassBackupPage = false;
                    LoadPlans();
                }
            }));
        }

        /// <summary>
        /// For each plan with RealtimeSync equal to 1, builds a BackupProcess for its ID, adds it
        /// to BackupProcessList and starts realtime watching. It only adds, so calling it twice
        /// gives two watchers per plan; ReGetRealTimeBackupPlans empties the list first.
        /// </summary>
        public void GetRealTimeBackupPlans()
        {

            RegistryKey bpRootKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

            foreach (string bpp in bpRootKey.GetSubKeyNames())
            {
                RegistryKey OneKey = bpRootKey.OpenSubKey(bpp);
                string ID;
                // Same ID rule as in LoadPlans, so the watcher and the row refer to the same plan.
                ID = Path.GetFileNameWithoutExtension(OneKey.Name);

                //排除鏡像同步的destation
                try
                {
                    // A plan whose destination equals the Sync key's Source or Destination is
                    // skipped by the continue. Any exception here, such as a plan with no
                    // Destination value, is swallowed and the plan goes on to the realtime check
                    // as usual.
                    string Destination;
                    Destination = OneKey.GetValue("Destination") as String;
                    RegistryKey SyncKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
                    if (SyncKey != null)
                    {
                        string Syncsource;
                        string Syncdestination;
                        Syncsource = SyncKey.GetValue("Source") as String;
                        Syncdestination = SyncKey.GetValue("Destination") as String;
                        if (Destination.Equals(Syncsource) || Destination.Equals(Syncdestination)) { continue; }
                    }

                }
                catch
                {

                }

                int iRealtimeBackup;
                // Unlike LoadPlans, a missing RealtimeSync value is checked first and simply means
                // the plan is not realtime.
                if (OneKey.GetValue("RealtimeSync") != null)
                {
                    iRealtimeBackup = (int)OneKey.GetValue("RealtimeSync");
                    if (iRealtimeBackup == 1)
                    {
                        BackupProcess bkp = new BackupProcess();
                        // The process is added to the list before SetRealtimeBackup runs, so the
                        // next ReGetRealTimeBackupPlans still disposes it even if that call throws
                        // out of this method.
                        bkp.SetupPlanContents(ID);

                        BackupProcessList.Add(bkp);
                        bkp.SetRealtimeBackup();

                        // start to do first backup
                        try
                        {
                            // The handler is removed before being added so repeated calls leave
                            // exactly one subscription; starting an already running timer changes
                            // nothing, and it then polls every 5000 ms.
                            _timer.Interval = 5000;// 試試一開始就檢查
                            _timer.Elapsed -= _timerHandler;
                            _timer.Elapsed += _timerHandler;
                            _timer.Start(); // Start Timer

                            string lastSync;
                            lastSync = OneKey.GetValue("LastSyncTime") as String;

                            // A plan with no LastSyncTime has not had its first backup, so a
                            // ScheduleTaskWindow is opened for it with true. Show returns at once,
                            // so the loop continues and one window opens for each such plan.
                            if (lastSync == null || lastSync == "" || lastSync == string.Empty)
                            {
                                ScheduleTaskWindow form = new ScheduleTaskWindow(ID, true);
                                form.Visibility = System.Windows.Visibility.Visible;
                                form.Show();
                            }
                        }
                        catch(Exception ee)
                        {
                            AppLog.LogEX("Do Realtime Backup 1st Time base task fail", ee.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Disposes every current watcher and empties the list before rebuilding, so after plans
        /// are added, edited or deleted each realtime plan has exactly one watcher and deleted
        /// plans have none.
        /// </summary>
        public void ReGetRealTimeBackupPlans()
        {

            if (BackupProcessList != null && BackupProcessList.Count > 0)
            {
                foreach (BackupProcess one in BackupProcessList)
                {
                    one.Dispose();
                }
                BackupProcessList.Clear();
            }

            GetRealTimeBackupPlans();
        }

        /// <summary>
        /// Runs a backup for the plan named in global_var.sImmediateBackupTaskName, if that name is
        /// set: selects the first row with that plan name and runs the same flow as the backup
        /// button, without the bBackupCheckFail check. It is queued after a reload so the rows it
        /// searches already exist.
        /// </summary>
        private void ImmediateBackupTask()
        {
            if (global_var.sImmediateBackupTaskName != "")
            {
                // Clearing the selection first makes a missing name end in the message below
                // instead of backing up whatever row was selected before.
                BackupPlanListView.SelectedItem = null;
                foreach (var cc in BackupPlanListView.Items)
                {
                    if ((cc as BackupPg.BackupPlan).sPlanName == global_var.sImmediateBackupTaskName)
                    {
                        BackupPlanListView.SelectedItem = (cc as BackupPg.BackupPlan);
                        break;
                    }
                }
                BackupPlan selectedPlan = (BackupPlan)BackupPlanListView.SelectedItem;
                if (selectedPlan == null)
                {
                    MessageDialog.MessageDialogwithOK(
                        Win_Elite_App.Resources.Resources.LInformation,
                        "/Images/ic_log_info.png",
                        Win_Elite_App.Resources.Resources.MSG_PleaseSelectOneJob);
                    return;
                }

                // Records the start of a backup in the crash log and sends the event to both
                // trackers before the run begins.
                AppLog.LogCrash(WhatEvent.Func_Backup + "----------");
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Backup);
                parameters.Add(EventParameter.Value, Value.Backup);
                GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);

                AppLog.LogCrash(
                    "Plan Name: " + selectedPlan.sPlanName + "\r\n" +
                    "Destination: " + selectedPlan.sDestination + "\r\n" +
                    "Folder Counts: " + selectedPlan.sFolderCount + "\r\n" +
                    "File Counts: " + selectedPlan.sFileCount + "\r\n" +
                    "File Size: " + selectedPlan.sFileSize + "\r\n" +
                    "Compress: " + selectedPlan.sCompress + "\r\n" +
                    "Encrypt: " + selectedPlan.sEncrypt + "\r\n" +
                    "Task Action: " + selectedPlan.sTaskAction + "\r\n");

                // With sync in use and the Sync key present, the backup is refused and the user is
                // told to stop sync first.
                if (global_var.bUseSync)
                {
                    RegistryKey rkUnSync = Registry.CurrentUser;
                    RegistryKey pUnSync = rkUnSync.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
                    if (pUnSync != null)
                    {
                        MessageDialog.MessageDialogwithOK(
                        Win_Elite_App.Resources.Resources.LInformation,
                        "/Images/ic_log_fail.png",
                        Win_Elite_App.Resources.Resources.MSG_pleaseStopSync);
                        return;
                    }
                }

                (Application.Current as App).Copying = true;
                global_var.BackupMode = "Backup";
                BackupNow bkNow = new BackupNow(selectedPlan.sID);

                bkNowDialog = new ModernDialog
                {
                    Title = Win_Elite_App.Resources.Resources.LBackup,
                    Content = bkNow,
                    SizeToContent = SizeToContent.WidthAndHeight,
                };

                var cancelBtn = new Button
                {
                    Content = Win_Elite_App.Resources.Resources.LCancel,
                    Style = new Style(typeof(Button), FindResource("PawButton") as Style)
                };
                // The dialog's only button: after a finished backup it exits the process and
                // records success; during a backup it marks the run failed, records false and
                // sends a cancel result event. Both cases close the dialog.
                cancelBtn.Click += (ss, ee) =>
                {
                    if (bkNow.IsBackupFinished)
                    {
                        bkNow.backupProcess.Exit();
                        bbkNowDialogResult = true;
                    }
                    else
                    {
                        bkNow.backupProcess.BackupFailed(true);

                        bbkNowDialogResult = false;

                        parameters.Add(EventParameter.Result, Result.Cancel);
                        GA4tracker.trackEventAsync(EventName.BackupResult, ref parameters);
                    }

                    bkNowDialog.Close();
                };
                bkNowDialog.Buttons = new[] { cancelBtn };
                bkNowDialog.ShowDialog();

                (Application.Current as App).Copying = false;

                LoadPlans();
            }
        }

        /// <summary>
        /// Opens the plan window as a modal child of the main window. b_InitialTask is set true
        /// here and false in DoBackupTaskEdit before the same window class opens.
        /// </summary>
        private void AddPlanBtn_Click(object sender, RoutedEventArgs e)
        {
            global_var.b_InitialTask = true;
            BackupPlanWindow assistant = new BackupPlanWindow() 
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            assistant.ShowDialog();

            // Only an explicit true result counts; false or null only returns focus to the list.
            if (assistant.DialogResult == true)
            {
                LoadPlans();

                // Queued behind the row adds from LoadPlans, so the count decides between the plan
                // list and the empty add panel with the new rows present.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (BackupPlanListView.Items.Count == 0)
                    {
                        BackupPlanPanel.Visibility = Visibility.Hidden;
                        AddBackupGrid.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        AddBackupGrid.Visibility = Visibility.Hidden;
                        BackupPlanPanel.Visibility = Visibility.Visible;
                    }
                }));

                if (BackupPlanListView.Items.Count > 0)
                {
                    BackupPlanListView.SelectedIndex = 0;
                }

                // Rebuilds the watchers so a newly added realtime plan gets one.
                ReGetRealTimeBackupPlans();

                // Queued after the row adds so ImmediateBackupTask can find the new plan by name.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ImmediateBackupTask();
                    BackupPlanListView.Focus();
                }));

            }
            else BackupPlanListView.Focus();
        }

        /// <summary>
        /// When a row's checkbox is checked, stores that plan's name as the OTB plan in the INI
        /// file and clears bOTB on every other row. bOTB raises no change notification and this
        /// handler does not refresh the list, and unchecking does nothing here.
        /// </summary>
        private void OTB_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox cbx = (CheckBox)sender;
            BackupPlan clickedPlan = cbx.DataContext as BackupPlan;

            if (cbx.IsChecked == true)
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, clickedPlan.sPlanName);

                foreach (var cc in BackupPlanListView.Items)
                {
                    if ((cc as BackupPlan) != clickedPlan)
                        (cc as BackupPlan).bOTB = false;
                }
            }
        }

        /// <summary>
        /// Opens the plan window for the selected plan after an optional password check, then
        /// reloads rows and watchers. The Encrypt flag is read fresh from the registry, a missing
        /// value meaning 0, while the stored key comes from the row built by LoadPlans.
        /// </summary>
        private void DoBackupTaskEdit()
        {
            BackupPlan selectedPlan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (selectedPlan == null)
            {
                MessageDialog.MessageDialogwithOK(
                    Win_Elite_App.Resources.Resources.LInformation,
                    "/Images/ic_log_info.png",
                    Win_Elite_App.Resources.Resources.MSG_PleaseSelectOneJob);
                return;
            }


            using (RegistryKey readKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + selectedPlan.sID))
            {
                if (readKey != null)
                {
                    object eValue = readKey.GetValue("Encrypt");
                    int Encrypt = eValue != null ? (int)eValue : 0;
                    if (Encrypt == 1)
                    {
                        // The entered password is hashed by MD5Hasher with mode 1 and must equal
                        // the row's s_EncryptKey; any other input, including a cancelled prompt,
                        // shows the mismatch message and stops.
                        if (TextEncrypt.MD5Hasher(MessageDialog.MessageDialogwith1PWOKCancel(
                                Win_Elite_App.Resources.Resources.LInformation,
                                "/Images/ic_log_info.png",
                                Win_Elite_App.Resources.Resources.LpleaseEnterPassword), 1) !=
                            selectedPlan.s_EncryptKey)
                        {
                            MessageDialog.MessageDialogwithOK(
                                Win_Elite_App.Resources.Resources.LInformation,
                                "/Images/ic_log_fail.png",
                                Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch);
                            return;
                        }
                    }
                }
            }

            global_var.b_InitialTask = false;
            BackupPlanWindow wd = new BackupPlanWindow() 
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            wd.LoadBackupPlan(selectedPlan.sID);

            wd.ShowDialog();
            // True and null results both reload; only an explicit false skips the reload.
            if (wd.DialogResult != false)
            {
                LoadPlans();
                ReGetRealTimeBackupPlans();
            }

            // Queued in every case, so a pending immediate backup name is acted on even when
            // editing was cancelled.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ImmediateBackupTask();
            }));
        }

        /// <summary>
        /// Deletes the selected plan after confirmation; with no selection it returns silently. The
        /// plan's local folder, its desktop shortcut and its registry subkey are removed in three
        /// separate try blocks, so a failure in one is logged and the later steps still run.
        /// </summary>
        private void DoBackupDeleteEdit()
        {
            BackupPlan selectedPlan = (BackupPlan)BackupPlanListView.SelectedItem;
            if (selectedPlan == null)
            {
                return;
            }

            if (MessageDialog.MessageDialogwithOKCancel(
                Win_Elite_App.Resources.Resources.LWarning,
                "/Images/ic_log_warning_attention.png",
                Win_Elite_App.Resources.Resources.MSG_DeleteJob) == false) return;

            // delete plan directory under local angplication data
            try
            {
                // The per-plan folder is named by the plan ID under the local application data
                // folder; Directory.Delete with true removes its contents too.
                string progrmData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoVia", selectedPlan.sID);
                if (Directory.Exists(progrmData))
                {
                    Directory.Delete(progrmData, true);
                }
            }
            catch (Exception e)
            {
                AppLog.LogEX("Delete Backup Plan Infos Fail", e.ToString());
            }

            try
            {
                // The shortcut is looked up by plan name, not ID, as Desktop\<plan name>.lnk.
                string desktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + @"\" + selectedPlan.sPlanName + ".lnk";
                if (File.Exists(desktopPath))
                {
                    File.Delete(desktopPath);
                }
            }
            catch (Exception e)
            {
                AppLog.LogEX("Delete Backup task shortcut Fail", e.ToString());
            }

            try
            {
                //delete plan registry
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan", true))
                {
                    if (key != null)
                    {
                        // With false, a subkey already gone causes no error; a subkey that has
                        // child subkeys makes DeleteSubKey throw, which is logged here.
                        key.DeleteSubKey(selectedPlan.sID, false);
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.LogEX("Delete Backup task Registry Fail", e.ToString());
            }

            // Watchers are rebuilt before the reload so the deleted plan's watcher is disposed and
            // not recreated.
            ReGetRealTimeBackupPlans();
            LoadPlans();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (BackupPlanListView.Items.Count == 0)
                {
                    // With no rows left, the page returns to backup mode and normal buttons, since
                    // there is nothing left to edit or delete.
                    iTaskState = (int)TaskState.TSBackup;
                    TaskButtonShow(true);

                    BackupPlanPanel.Visibility = Visibility.Hidden;
                    AddBackupGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    AddBackupGrid.Visibility = Visibility.Hidden;
                    BackupPlanPanel.Visibility = Visibility.Visible;
                }
            }));

        }
        /// <summary>
        /// Every row's action button ends here. In edit or delete mode it hands off to
        /// DoBackupTaskEdit or DoBackupDeleteEdit, which act on the list view's selected item;
        /// otherwise it runs a backup of the selected plan in a modal progress dialog.
        /// </summary>
        private void BackupNowBtn_Click(object sender, RoutedEventArgs e)
        {
            if (iTaskState == (int)TaskState.TSEdit)
            {
                DoBackupTaskEdit();
                return;
            }
            else if (iTaskState == (int)TaskState.TSDelete)
            {
                DoBackupDeleteEdit();
                return;
            }


            // The analytics event is sent before the selection is checked, so it is also sent when
            // no plan is selected.
            AppLog.LogCrash(WhatEvent.Func_Backup + "----------");
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Backup);
            parameters.Add(EventParameter.Value, Value.Backup);
            GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);

            BackupPlan sel = BackupPlanListView.SelectedItem as BackupPlan;
            if (sel != null)
            {
                AppLog.LogCrash(
                    "Plan Name: " + sel.sPlanName + "\r\n" +
                    "Destination: " + sel.sDestination + "\r\n" +
                    "Folder Counts: " + sel.sFolderCount + "\r\n" +
                    "File Counts: " + sel.sFileCount + "\r\n" +
                    "File Size: " + sel.sFileSize + "\r\n" +
                    "Compress: " + sel.sCompress + "\r\n" +
                    "Encrypt: " + sel.sEncrypt + "\r\n" +
                    "Task Action: " + sel.sTaskAction + "\r\n");

                if (global_var.bUseSync)
                {
                    RegistryKey rkUnSync = Registry.CurrentUser;
                    RegistryKey pUnSync = rkUnSync.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
                    if (pUnSync != null)
                    {
                        MessageDialog.MessageDialogwithOK(
                        Win_Elite_App.Resources.Resources.LInformation,
                        "/Images/ic_log_fail.png",
                        Win_Elite_App.Resources.Resources.MSG_pleaseStopSync);
                        return;
                    }
                }

                (Application.Current as App).Copying = true;
                global_var.BackupMode = "Backup";
                BackupNow bkNow = new BackupNow(sel.sID);

                // Checked right after BackupNow is constructed; when set, the run is marked failed
                // without showing the dialog, Copying is reset and the rows are reloaded.
                if (global_var.bBackupCheckFail)
                {
                    bkNow.backupProcess.BackupFailed(true);
                    (Application.Current as App).Copying = false;
                    LoadPlans();
                    return;
                }

                bkNowDialog = new ModernDialog
                {
                    Title = Win_Elite_App.Resources.Resources.LBackup,
                    Content = bkNow,
                    SizeToContent = SizeToContent.WidthAndHeight,
                };

                var cancelBtn = new Button
                {
                    Content = Win_Elite_App.Resources.Resources.LCancel,
                    Style = new Style(typeof(Button), FindResource("PawButton") as Style)
                };
                cancelBtn.Click += (ss, ee) =>
                {
                    if (bkNow.IsBackupFinished)
                    {
                        bkNow.backupProcess.Exit();
                        bbkNowDialogResult = true;
                    }
                    else
                    {
                        bkNow.backupProcess.BackupFailed(true);

                        bbkNowDialogResult = false;

                        parameters.Add(EventParameter.Result, Result.Cancel);
                        GA4tracker.trackEventAsync(EventName.BackupResult, ref parameters);
                    }

                    bkNowDialog.Close();
                };
                bkNowDialog.Buttons = new[] { cancelBtn };
                bkNowDialog.ShowDialog();

                (Application.Current as App).Copying = false;

                LoadPlans();

            }
            else
            {
                MessageDialog.MessageDialogwithOK(
                    Win_Elite_App.Resources.Resources.LInformation,
                    "/Images/ic_log_info.png",
                    Win_Elite_App.Resources.Resources.MSG_PleaseSelectOneJob);
            }
        }

        private void ModifyNowBtn_Click(object sender, RoutedEventArgs e)
        {
            DoBackupTaskEdit();
        }

        private void DeleteNowBtn_Click(object sender, RoutedEventArgs e)
        {
            DoBackupDeleteEdit();
        }

        /// <summary>
        /// Shows a modal warning with Cancel and OK buttons and returns true for OK and false for
        /// Cancel.
        /// </summary>
        private bool showWarnDeleteDialog()
        {
            ModernDialog WarnDeleteDialog = new ModernDialog
            {
                Title = Win_Elite_App.Resources.Resources.LWarning,
                Content = Win_Elite_App.Resources.Resources.MSG_DeleteTask,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            var nokBtn = new Button
            {
                Content = Win_Elite_App.Resources.Resources.LOk,
                Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style)
            };
            nokBtn.Click += (ss, ee) =>
            {
                WarnDeleteDialog.Close();
                WarnDeleteDialog.DialogResult = true;
            };

            var noBtn = new Button
            {
                Content = Win_Elite_App.Resources.Resources.LCancel,
                Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style)
            };
            noBtn.Click += (ss, ee) =>
            {
                WarnDeleteDialog.Close();
                WarnDeleteDialog.DialogResult = false;
            };

            WarnDeleteDialog.Buttons = new[] { noBtn, nokBtn };
            WarnDeleteDialog.ShowDialog();

            return WarnDeleteDialog.DialogResult.Value;

        }

        /// <summary>
        /// Runs a backup of the given plan ID in OTB mode, queued on the dispatcher so it can be
        /// called from any thread. Unlike the button path it checks neither selection nor sync nor
        /// bBackupCheckFail. After the dialog closes it reloads the rows, reports completion or
        /// failure from bbkNowDialogResult with the assembly version, and sets global_var.bOTBEvt.
        /// </summary>
        public void ShortCutTriggerBackup(string ID)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                (Application.Current as App).Copying = true;
                global_var.BackupMode = "OTB";
                BackupNow bkNow = new BackupNow(ID);

                bkNowDialog = new ModernDialog
                {
                    Title = Win_Elite_App.Resources.Resources.LBackup,
                    Content = bkNow,
                    SizeToContent = SizeToContent.WidthAndHeight,
                };

                var cancelBtn = new Button
                {
                    Content = Win_Elite_App.Resources.Resources.LCancel,
                    Style = new Style(typeof(Button), FindResource("PawButton") as Style)
                };
                cancelBtn.Click += (ss, ee) =>
                {
                    if (bkNow.IsBackupFinished)
                    {
                        bkNow.backupProcess.Exit();
                        bbkNowDialogResult = true;
                    }
                    else
                    {
                        bkNow.backupProcess.BackupFailed(true);

                        bbkNowDialogResult = false;
                        parameters.Add(EventParameter.Result, Result.Cancel);
                        GA4tracker.trackEventAsync(EventName.OTBResult, ref parameters);
                    }

                    bkNowDialog.Close();
                };
                bkNowDialog.Buttons = new[] { cancelBtn };
                bkNowDialog.ShowDialog();

                (Application.Current as App).Copying = false;

                LoadPlans();

                // The executing assembly's version is sent as the value of the complete or fail
                // event.
                Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                if (bbkNowDialogResult)
                {
                    Gtracker.trackEventAsync(Category.OTBAction, WhatEvent.OTBbackupComplete, ver.ToString());
                    AppLog.LogCrash("\r\n" + WhatEvent.OTBbackupComplete);
                }
                else
                {
                    Gtracker.trackEventAsync(Category.OTBAction, WhatEvent.OTBbackupFail, ver.ToString());
                    AppLog.LogCrash("\r\n" + WhatEvent.OTBbackupFail);
                }

                global_var.bOTBEvt = true;
            }));
        }

        /// <summary>
        /// Handles checking and unchecking a row's OTB checkbox: checking stores the plan name and
        /// clears bOTB on the other rows, unchecking stores "" and clears this row. Items.Refresh
        /// then redraws the rows, since bOTB raises no change notification.
        /// </summary>
        private void OTB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cbx = (CheckBox)sender;
            BackupPlan clickedPlan = cbx.DataContext as BackupPlan;

            if (cbx.IsChecked == true)
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, clickedPlan.sPlanName);

                foreach (var cc in BackupPlanListView.Items)
                {
                    if ((cc as BackupPlan) != clickedPlan)
                        (cc as BackupPlan).bOTB = false;
                }
            }
            else
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, "");
                clickedPlan.bOTB = false;
            }

            BackupPlanListView.Items.Refresh();
        }

        /// <summary>
        /// Rebuilds the watchers, then the rows. WPF can raise Loaded more than once, and going
        /// through ReGetRealTimeBackupPlans keeps each realtime plan at one watcher each time.
        /// </summary>
        private void BackupPg_Loaded(object sender, RoutedEventArgs e)
        {
            AppLog.LogCrash("===============================================================================\r\n[BackupPg]");

            try
            {
                ReGetRealTimeBackupPlans();
                LoadPlans();

                // Queued behind the row adds from LoadPlans so the count is final when the list or
                // the empty add panel is chosen.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (BackupPlanListView.Items.Count == 0)
                    {
                        BackupPlanPanel.Visibility = Visibility.Hidden;
                        AddBackupGrid.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        AddBackupGrid.Visibility = Visibility.Hidden;
                        BackupPlanPanel.Visibility = Visibility.Visible;
                    }
                }));

                //一開始進來此頁面 OTB + "+"則產生一個task然後執行Backup now.
                if (global_var.bOTBHelp && global_var.bOTBFrom)
                {
                    // Raising the click event runs AddPlanBtn_Click at once, so the modal plan
                    // window opens while the page is still loading.
                    AddPlanBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }

            }
            catch (Exception ex)
            {
                AppLog.LogEX("Load Backup Plan Fail", ex.ToString());
            }
        }

        /// <summary>
        /// True shows the add, modify and delete buttons and hides the return button and its panel;
        /// false does the reverse for edit and delete mode.
        /// </summary>
        private void TaskButtonShow(bool status)
        {
            if (status)
            {
                AddPlanBtn.Visibility = Visibility.Visible;
                ModifyPlanBtn.Visibility = Visibility.Visible;
                DeletePlanBtn.Visibility = Visibility.Visible;
                ReturnBtnPanel.Visibility = Visibility.Hidden;
                ReturnBtn.Visibility = Visibility.Hidden;
            }
            else
            {
                AddPlanBtn.Visibility = Visibility.Hidden;
                ModifyPlanBtn.Visibility = Visibility.Hidden;
                DeletePlanBtn.Visibility = Visibility.Hidden;
                ReturnBtnPanel.Visibility = Visibility.Visible;
                ReturnBtn.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Switches to edit mode: hides the normal buttons and relabels every row's button, which
        /// updates at once because sTaskAction notifies. Rows reloaded later get the same label
        /// from iTaskState.
        /// </summary>
        private void ModifyPlanBtn_Click(object sender, RoutedEventArgs e)
        {
            TaskButtonShow(false);
            foreach (var item in BackupPlanListView.Items)
            {
                ((Pages.Backup.BackupPg.BackupPlan)item).sTaskAction = Win_Elite_App.Resources.Resources.LEdit;
            }

            iTaskState = (int)TaskState.TSEdit;
        }

        /// <summary>
        /// Switches to delete mode the same way, with the delete label.
        /// </summary>
        private void DeletePlanBtn_Click(object sender, RoutedEventArgs e)
        {
            TaskButtonShow(false);
            foreach (var item in BackupPlanListView.Items)
            {
                ((Pages.Backup.BackupPg.BackupPlan)item).sTaskAction = Win_Elite_App.Resources.Resources.LDelete;
            }

            iTaskState = (int)TaskState.TSDelete;
        }

        /// <summary>
        /// Leaves edit or delete mode, restoring the normal buttons and the backup-now label on
        /// every row.
        /// </summary>
        private void ReturnBtn_Click(object sender, RoutedEventArgs e)
        {
            TaskButtonShow(true);
            foreach (var item in BackupPlanListView.Items)
            {
                ((Pages.Backup.BackupPg.BackupPlan)item).sTaskAction = Win_Elite_App.Resources.Resources.LBackupNow;
            }

            iTaskState = (int)TaskState.TSBackup;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the enclosing DataGridRow and
        /// toggles its details between visible and collapsed; if no such row is found, nothing
        /// changes.
        /// </summary>
        private void ShowHideDetails(object sender, RoutedEventArgs e)
        {
            Visual v = sender as Visual;
            while (v != null)
            {
                if (v is DataGridRow)
                {
                    DataGridRow row = (DataGridRow)v;
                    row.DetailsVisibility = (row.DetailsVisibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                    break;
                }
                else
                {
                    v = VisualTreeHelper.GetParent(v) as Visual;
                }
            }
        }

        /// <summary>
        /// FindName looks up the named TextBlocks in the same template as this panel. An empty
        /// tbLastDoTime text hides the last-backup label, leaving the not-yet text; otherwise the
        /// not-yet text is hidden.
        /// </summary>
        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            StackPanel stackpanel = sender as StackPanel;
            TextBlock tbNotYet = stackpanel.FindName("tbNotYet") as TextBlock;
            TextBlock tbLastBackOn = stackpanel.FindName("tbLastBackOn") as TextBlock;

            if (string.IsNullOrEmpty((stackpanel.FindName("tbLastDoTime") as TextBlock).Text))
            {
                tbLastBackOn.Visibility = Visibility.Collapsed;
            }
            else
                tbNotYet.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// GotFocus bubbles up from every child, so this runs often; the flag is cleared before
        /// calling goOTBbackup so the call happens once per time the flag is set.
        /// </summary>
        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            //OTB with Help page recall OTB.
            if (global_var.bOTBFrom)
            {
                global_var.bOTBFrom = false;
                Win_Elite_App.Content.LoremIpsumList loremIpsumList = Win_Elite_App.Content.LoremIpsumList.Current;
                loremIpsumList.goOTBbackup();
            }
        }

        /// <summary>
        /// Parses the tbIStatus text, with non-numbers becoming -1; "1" shows only the completed
        /// label, "2" only the failed label, and any other value hides both.
        /// </summary>
        private void StackPanel_Loaded_1(object sender, RoutedEventArgs e)
        {
            StackPanel stackpanel = sender as StackPanel;

            TextBlock tbIStatus = stackpanel.FindName("tbIStatus") as TextBlock;
            TextBlock tbComplete = stackpanel.FindName("tbComplete") as TextBlock;
            TextBlock tbFail = stackpanel.FindName("tbFail") as TextBlock;

            int iStatus;
            if (!int.TryParse(tbIStatus.Text, out iStatus))
                iStatus = -1;

            switch (iStatus)
            {
                case 0:
                    tbComplete.Visibility = Visibility.Collapsed;
                    tbFail.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    tbComplete.Visibility = Visibility.Visible;
                    tbFail.Visibility = Visibility.Collapsed;
                    break;
                case 2:
                    tbComplete.Visibility = Visibility.Collapsed;
                    tbFail.Visibility = Visibility.Visible;
                    break;
                default:
                    tbComplete.Visibility = Visibility.Collapsed;
                    tbFail.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
