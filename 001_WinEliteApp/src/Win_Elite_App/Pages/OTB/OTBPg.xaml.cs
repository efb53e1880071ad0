/*
 * Lets the user choose one saved backup plan as the OTB task, walks them through device setup and
 * intro screens, and then shows the chosen plan's details. The constructor uses the help-done flag
 * in Setting.ini to pick between the product carousel and the page's own view. Child screens take
 * over by swapping this.Content, and saved content objects let each screen return to the view it
 * replaced. LoadPlans reads plans from the current user's registry and queues list rows and
 * panel-visibility updates on the dispatcher, driven by INI flags and global_var. A one-second
 * timer polls WMI for a matching USB drive and reloads plans when global_var.bOTBEvt is raised.
 */
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Windows.Navigation;
using Microsoft.AppCenter.Crashes;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Win_Elite_App.Content;
using Win_Elite_App.Pages.Backup;
using Win_Elite_App.Resources;
using Win_Elite_App.Utilities;
using static System.Diagnostics.Debug;

namespace Win_Elite_App.Pages.OTB
{
    /// <summary>
    /// Interaction logic for OTBPg.xaml
    /// </summary>
    public partial class OTBPg : UserControl
    {
        public MainWindow _mainWindow;
        /// <summary>
        /// BackupPlanData returns this same list instance. LoadPlans adds its rows to
        /// BackupPlanListView.Items, not to this list.
        /// </summary>
        public List<BackupPlan> _BackupPlanData = new List<BackupPlan>();
        /// <summary>
        /// Every OTB flag is read and written through this object as a string in IniOTBSection. The
        /// code compares flags against the upper-case text "TRUE" or "FALSE".
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public System.Windows.Controls.CheckBox CheckBoxTest;
        /// <summary>
        /// Filled from the carousel's selectDevice when its success event fires.
        /// </summary>
        public String selectDevice = String.Empty;
        /// <summary>
        /// Holds the page's own view while a child screen (carousel, intro) replaces this.Content,
        /// so the handlers can put it back.
        /// </summary>
        public object oriContent;
        /// <summary>
        /// Captured when the carousel reports success, so BackBtn_Click can return to it. It stays
        /// null until that event has fired.
        /// </summary>
        public object productCarouselContent;
        public object otbIntroContent;
        /// <summary>
        /// Holds the content that was showing before CheckDevice put up the device-check screen.
        /// CheckDevice restores it once a drive is found.
        /// </summary>
        public object prevContent;

        public List<BackupPlan> BackupPlanData
        {
            get
            {
                return _BackupPlanData;
            }
        }

        /// <summary>
        /// Static, so every newly constructed page replaces the tracker shared by all instances.
        /// </summary>
        public static GoogleTracker Gtracker;

        /// <summary>
        /// Ticks on the UI thread, so _timer_Tick can touch controls directly. Each page starts its
        /// own timer, and it is stopped before the page nests a fresh OTBPg, so the old instance
        /// stops polling.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();
        public int iTaskState;
        private enum TaskState
        {
            TSBackup,
            TSDelete,
            TSEdit
        }

        public OTBPg()
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            // XAML bindings such as BackupPlanData resolve against the page itself.
            this.DataContext = this;
            // Starts in the constructor, so device polling runs from construction on, before
            // Loaded and LoadPlans.
            _timer.Interval = TimeSpan.FromMilliseconds(1000);
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();

            // Captures the view built by InitializeComponent before any swap. This is the view the
            // carousel handler restores.
            oriContent = this.Content;

            // The carousel is built on every construction but only shown when the help-done flag
            // is not "TRUE".
            ProductCarousel p = new ProductCarousel();
            // On success the carousel, which is the current content at that point, is kept for the
            // Back button. The main view is restored, and the task list is enabled with dark text
            // while bEnableOTB is set to false.
            p.OnSuccessfulSetting += delegate (Object senser, EventArgs e)
            {
                productCarouselContent = this.Content;
                selectDevice = p.selectDevice;
                this.Content = oriContent;
                global_var.bEnableOTB = false;
                TBSelectTask.Foreground = (Brush)new BrushConverter().ConvertFrom("#333333");
                BackupPlanListView.IsEnabled = true;

                // With bOTBHelp set, the help panel and its buttons replace the default panel, and
                // the reset panel is hidden.
                if (global_var.bOTBHelp)
                {
                    defaultPanel.Visibility = Visibility.Collapsed;
                    helpPanel.Visibility = Visibility.Visible;
                    BtnPanel.Visibility = Visibility.Visible;
                    ResetPanel.Visibility = Visibility.Collapsed;
                }
            };

            // true.ToString() gives "True", so the comparison is against "TRUE". A missing or any
            // other value takes the carousel branch.
            if(RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelpDone) == true.ToString().ToUpper())
            {
                defaultPanel.Visibility = Visibility.Collapsed;
                helpPanel.Visibility = Visibility.Visible;
                BtnPanel.Visibility = Visibility.Visible;

                seletTask.Visibility = Visibility.Collapsed;
                defaultTask.Visibility = Visibility.Visible;
                readyTask.Visibility = Visibility.Collapsed;
                global_var.bEnableOTB = true;
            }
            else
            {
                this.Content = p; //setup the page by following the new arrangement
                global_var.bEnableOTB = false;
            }
        }
        /// <summary>
        /// Restores the carousel captured by the success handler. If that event never fired, the
        /// value is null and the page shows nothing.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Content = productCarouselContent;
        }

        /// <summary>
        /// Re-captures the current view, so the intro's Back and Done handlers return to this view
        /// rather than the one saved in the constructor.
        /// </summary>
        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            oriContent = this.Content;
            OTBIntro i = new OTBIntro();
            i.OnBackSetting += delegate (Object senser, EventArgs evt)
            {
                otbIntroContent = this.Content;
                this.Content = oriContent;
            };
            // Done restores the view first, then runs AfterCompleteIntro, whose panel changes
            // apply to the restored view.
            i.OnDoneSetting += delegate (Object senser, EventArgs evt)
            {
                otbIntroContent = this.Content;
                this.Content = oriContent;
                AfterCompleteIntro();
            };
            // Skip clears the help-done flag and bOTBDone, then nests a fresh page. That page's
            // constructor sees a non-"TRUE" flag and shows the carousel again.
            i.OnSkipSetting += delegate (Object senser, EventArgs evt)
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelpDone, "FALSE");
                global_var.bOTBDone = false;
                _timer.Stop();
                this.Content = new OTBPg();
            };
            this.Content = i;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Writes a separator line so this page's entries stand apart in the crash log.
            AppLog.LogCrash("===============================================================================\r\n[OTBPg]");
        }

        /// <summary>
        /// Shows the information dialog only when the INI value is exactly "FALSE". &amp;&amp;
        /// short-circuits, so any other value suppresses the dialog entirely. When the dialog call
        /// returns true, "TRUE" is stored and the hint is not shown again.
        /// </summary>
        public void ShowDialogHideHint()
        {
            if (
            (
                RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHideHint) == @"FALSE") && MessageDialog.MessageDialogwithCheckBoxOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png",
                    Win_Elite_App.Resources.Resources.MSG_OTBfunction,
                    Win_Elite_App.Resources.Resources.MSG_DontShowAgain, ""))
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHideHint, "TRUE");
            }
        }

        /// <summary>
        /// Same pattern as ShowDialogHideHint, but with its own INI key and message.
        /// </summary>
        public void ShowDialogHideOTBHint()
        {
            if (
            (
                RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHideOTBHint) == @"FALSE") && MessageDialog.MessageDialogwithCheckBoxOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png",
                    Win_Elite_App.Resources.Resources.MSG_ClickOTBStartBackup,
                    Win_Elite_App.Resources.Resources.MSG_DontShowAgain, ""))
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHideOTBHint, "TRUE");
            }
        }

        /// <summary>
        /// Each subkey under the BackupPlan key is one plan, and its values are turned into display
        /// strings for a BackupPlan row. The casts expect specific registry kinds: DWORD for
        /// Result, ScheduleType, Compress, Encrypt and RealtimeSync, QWORD for FileSize, and string
        /// for LastBackupTime. A missing or differently typed value throws, the catch logs it, and
        /// later plans are not read. Rows already queued still appear.
        /// </summary>
        public void LoadPlans()
        {
            try
            {
                BackupPlanListView.Items.Clear();
                RegistryKey subkey = null;
                // CreateSubKey opens the key if it exists and creates it otherwise, so the loop
                // works on an empty key the first time it runs.
                subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");
                foreach (var Item in subkey.GetSubKeyNames())
                {
                    // The stored OTB plan name is re-read from the INI for every subkey.
                    string myOTBKey = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey);
                    bool bOTB = false;
                    string ScheduleTip = "";
                    bOTB = false;

                    RegistryKey myKeyValue2 = subkey.OpenSubKey(Item);
                    String PlanName = myKeyValue2.GetValue("Name") as string;

                    // Subkeys without a string Name value are skipped and produce no row.
                    if (PlanName != null)
                    {
                        // Case-sensitive ordinal match. Every plan whose name equals the stored
                        // key is flagged, including duplicates.
                        if (PlanName.Equals(myOTBKey))
                        {
                            bOTB = true;
                        }
                        String Description = myKeyValue2.GetValue("Description") as string;
                        String LastDoTime;
                        // An empty LastBackupTime yields the localized "not yet" text.
                        // DealDeviceControlGR compares against that exact text.
                        if ((myKeyValue2.GetValue("LastBackupTime") as string).Equals(""))
                        {
                            LastDoTime = Win_Elite_App.Resources.Resources.LDidNotBackupYet;
                        }
                        else
                        {
                            // Produces the localized prefix, a space, and the stored time text,
                            // e.g. prefix + " " + "2020/01/02 10:00".
                            LastDoTime = Win_Elite_App.Resources.Resources.LLastBackupOn + " " + myKeyValue2.GetValue("LastBackupTime");

                        }

                        // 1 maps to Completed and 2 to Failed. 0 and every other value give an
                        // empty status.
                        int iLastResult = (int)myKeyValue2.GetValue("Result");
                        String LastStatus;
                        switch (iLastResult)
                        {
                            case 0:
                                LastStatus = "";
                                break;
                            case 1:
                                LastStatus = Win_Elite_App.Resources.Resources.LCompleted;
                                break;
                            case 2:
                                LastStatus = Win_Elite_App.Resources.Resources.LFailed;
                                break;
                            default:
                                LastStatus = "";
                                break;
                        }

                        String FileCount = myKeyValue2.GetValue("FileCount").ToString();
                        String FolderCount = myKeyValue2.GetValue("FolderCount").ToString();
                        // FileSize must be stored as a 64-bit value for the long unbox to succeed.
                        String FileSize = SizeConverter.GetBytesReadable((long)myKeyValue2.GetValue("FileSize"));
                        String Destination = myKeyValue2.GetValue("Destination") as string;
                        // 1, 2 and 3 give daily, weekly and monthly text followed by " @ " and
                        // ScheduleTime. 0 and unknown values give None. ScheduleTip stays "" on
                        // every path.
                        int iSchedule = (int)myKeyValue2.GetValue("ScheduleType");
                        String Schedule;
                        switch (iSchedule)
                        {
                            case 0:
                                Schedule = Win_Elite_App.Resources.Resources.LNone;
                                ScheduleTip = "";
                                break;
                            case 1:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryday + " @ " + myKeyValue2.GetValue("ScheduleTime");
                                break;
                            case 2:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryWeek + " @ " + myKeyValue2.GetValue("ScheduleTime");
                                break;
                            case 3:
                                Schedule = Win_Elite_App.Resources.Resources.LEveryMonth + " @ " + myKeyValue2.GetValue("ScheduleTime");
                                break;
                            default:
                                Schedule = Win_Elite_App.Resources.Resources.LNone;
                                ScheduleTip = "";
                                break;
                        }
                        String Compress;
                        // Only the value 1 counts as yes. Any other integer shows no.
                        if ((int)myKeyValue2.GetValue("Compress") == 1)
                            Compress = Win_Elite_App.Resources.Resources.LYes;
                        else
                            Compress = Win_Elite_App.Resources.Resources.LNo;
                        String Encrypt;
                        String Encrypt_Key;
                        // The encryption key is kept only when Encrypt is 1. Otherwise it is
                        // blanked.
                        if ((int)myKeyValue2.GetValue("Encrypt") == 1)
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LYes;
                            Encrypt_Key = myKeyValue2.GetValue("EncryptKey") as string;
                        }
                        else
                        {
                            Encrypt = Win_Elite_App.Resources.Resources.LNo;
                            Encrypt_Key = "";
                        }

                        String RealtimeBackup;
                        if ((int)myKeyValue2.GetValue("RealtimeSync") == 1)
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LYes;
                        else
                            RealtimeBackup = Win_Elite_App.Resources.Resources.LNo;

                        // GetFileNameWithoutExtension keeps the text after the last backslash of
                        // the key's full name and drops any dot suffix. For example
                        // "...\BackupPlan\Plan1" gives "Plan1", and "...\BackupPlan\Plan.1" gives
                        // "Plan".
                        String ID = System.IO.Path.GetFileNameWithoutExtension(myKeyValue2.Name);

                        // Rows are added asynchronously, so they appear after LoadPlans returns.
                        // Each closure captures its own per-iteration locals.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BackupPlanListView.Items.Add(new BackupPlan
                            {
                                bOTB = bOTB,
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
                                sRealtimeBackup = RealtimeBackup,
                                s_EncryptKey = Encrypt_Key,
                                sID = ID,
                                sTaskAction = Win_Elite_App.Resources.Resources.LBackupNow
                            });
                            // Sorting is re-applied after every add. It compares sLastDoTime as
                            // display text, not as dates.
                            BackupPlanListView.Items.SortDescriptions.Clear();
                            BackupPlanListView.Items.SortDescriptions.Add(new SortDescription("sLastDoTime", ListSortDirection.Descending));
                            BackupPlanListView.Items.Refresh();
                        })); // this.Dispatcher.BeginInvoke
                    }// if (PlanName != null)
                }

                // Queued after every row-add at the same priority, so it runs once the whole list
                // is populated. If several rows are flagged, the last one ends up selected.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Check Selected Task for OTB
                    bool hasTask = false;
                    foreach (BackupPlan row in BackupPlanListView.Items)
                    {
                        if (row.bOTB)
                        {
                            BackupPlanListView.SelectedItem = row;
                            TBSelectTask.Text = "OTB Task:" + row.sPlanName;
                            hasTask = true;
                        }
                    }
                    // With no flagged row after help was completed, the setup is reset, which
                    // replaces this page's content with a fresh page.
                    if (!hasTask)
                    {
                        if (RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelpDone) == true.ToString().ToUpper())
                        {
                            ResetWhenNeeded();
                        }
                        TBSelectTaskDefault.Visibility = Visibility.Visible;
                        TBSelectTask.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TBSelectTaskDefault.Visibility = Visibility.Collapsed;
                        TBSelectTask.Visibility = Visibility.Visible;
                    }
                }));  // this.Dispatcher.BeginInvoke(new Action(() =>


                // Also queued last, so it sees the final item count and the selection made by the
                // block above.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // create task
                    if (BackupPlanListView.Items.Count == 0)
                    {
                        AddTaskGrid.Visibility = Visibility.Visible;
                        createTask.Visibility = Visibility.Visible;
                        seletTask.Visibility = Visibility.Collapsed;
                        AddPlanPanel.Visibility = Visibility.Collapsed;
                        if (RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelpDone) == true.ToString().ToUpper())
                        {
                            ResetWhenNeeded();
                        }
                    }
                    else
                    {
                        AddTaskGrid.Visibility = Visibility.Hidden;
                        seletTask.Visibility = Visibility.Visible;
                        createTask.Visibility = Visibility.Collapsed;
                        AddPlanPanel.Visibility = Visibility.Visible;
                    }

                    // Once OTB is done, the device card is shown and the list is cut down to the
                    // selected row only.
                    if (global_var.bOTBDone)
                    {
                        seletTask.Visibility = Visibility.Collapsed;
                        createTask.Visibility = Visibility.Collapsed;
                        readyTask.Visibility = Visibility.Visible;
                        BtnPanel.Visibility = Visibility.Collapsed;
                        ReadyPanel.Visibility = Visibility.Visible;
                        string imgPath = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelp);
                        // The label is the last underscore-separated token of the image file name.
                        // For example "img_a_XYZ.png" gives "XYZ".
                        string modelName = System.IO.Path.GetFileNameWithoutExtension(imgPath);
                        string deviceName = modelName.Split('_').Last();
                        productThumbnail.Source = new BitmapImage(new Uri("/Images/otb/" + imgPath, UriKind.Relative));
                        // Names containing this one model token are shown with the combined label
                        // instead.
                        if (deviceName.Contains("ESD270"))
                        {
                            deviceName = "ESD220/230/270";
                        }
                        productLabel.Content = deviceName;
                        DeviceControl.Visibility = Visibility.Visible;
                        DealDeviceControlGR();
                        DeviceControlSP.Visibility = Visibility.Collapsed;
                        DeviceControlGR.Visibility = Visibility.Visible;
                        AddPlanPanel.Visibility = Visibility.Collapsed;
                        BackupPlan p = BackupPlanListView.SelectedItem as BackupPlan;
                        BackupPlanListView.Items.Clear();
                        BackupPlanListView.Items.Add(p);
                        BackupPlanListView.SelectedItem = p;
                    }
                    // Next stays disabled unless some row's name equals the stored OTB key.
                    nextBtn.IsEnabled = false;

                    if (BackupPlanListView.Items.Count > 0 && !String.IsNullOrEmpty(RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey)))
                    {
                        string selectTask = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey);
                        foreach (var plan in BackupPlanListView.Items)
                        {
                            if (((BackupPlan)plan).sPlanName == selectTask)
                            {
                                nextBtn.IsEnabled = true;
                            }
                        }
                    }

                    // Runs after the bOTBDone block, so its visibility choices win when both
                    // conditions hold. It performs the same cut down to the selected row.
                    if (RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelpDone) == true.ToString().ToUpper())
                    {
                        defaultPanel.Visibility = Visibility.Collapsed;
                        helpPanel.Visibility = Visibility.Visible;
                        BtnPanel.Visibility = Visibility.Collapsed;

                        seletTask.Visibility = Visibility.Collapsed;
                        defaultTask.Visibility = Visibility.Visible;
                        readyTask.Visibility = Visibility.Collapsed;
                        ResetPanel.Visibility = Visibility.Visible;
                        string imgPath = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelp);
                        string modelName = System.IO.Path.GetFileNameWithoutExtension(imgPath);
                        string deviceName = modelName.Split('_').Last();
                        productThumbnail.Source = new BitmapImage(new Uri("/Images/otb/" + imgPath, UriKind.Relative));
                        if (deviceName.Contains("ESD270"))
                        {
                            deviceName = "ESD220/230/270";
                        }
                        productLabel.Content = deviceName;
                        DeviceControl.Visibility = Visibility.Visible;
                        DealDeviceControlGR();
                        DeviceControlSP.Visibility = Visibility.Collapsed;
                        DeviceControlGR.Visibility = Visibility.Visible;
                        AddPlanPanel.Visibility = Visibility.Collapsed;
                        BackupPlan p = BackupPlanListView.SelectedItem as BackupPlan;
                        BackupPlanListView.Items.Clear();
                        BackupPlanListView.Items.Add(p);
                        BackupPlanListView.SelectedItem = p;
                    }
                })); // this.Dispatcher.BeginInvoke(new Action(() =>
            }
            catch (Exception ex)
            {
                // Logs any failure while reading the registry. Rows queued before the failure
                // still get added.
                AppLog.LogEX("Load Backup Plan Fail", ex.ToString());
            }

        }

        /// <summary>
        /// Copies the selected plan's display strings into the device card. LoadPlans calls it only
        /// after setting SelectedItem, and it needs that item to be non-null.
        /// </summary>
        private void DealDeviceControlGR()
        {
            var SelectedItem = BackupPlanListView.SelectedItem as BackupPlan;
            // This compares against the localized "not yet" text that LoadPlans stores. Only the
            // last space-separated token is shown. For example, "Last backup on 2020/01/02 10:00"
            // shows " 10:00".
            if(SelectedItem.sLastDoTime == Win_Elite_App.Resources.Resources.LDidNotBackupYet)
            {
                DisNotYet.Visibility = Visibility.Visible;
                DisLastOn.Visibility = Visibility.Collapsed;
            } else
            {
                DisNotYet.Visibility = Visibility.Collapsed;
                DisLastOn.Visibility = Visibility.Visible;
                DisLastDoTime.Text = " " + SelectedItem.sLastDoTime.Split(' ').Last();
            }
            DisPlanName.Text = SelectedItem.sPlanName;
            DisSchedule.Text = SelectedItem.sSchedule;
            DisFileSize.Text = SelectedItem.sFileSize;
            DisFileCount.Text = SelectedItem.sFileCount;
            DisRealtimeBackup.Text = SelectedItem.sRealtimeBackup;
            DisFolderCount.Text = SelectedItem.sFolderCount;
            DisDestination .Text = SelectedItem.sDestination;
            DisCompress.Text = SelectedItem.sCompress;
            DisEncrypt.Text = SelectedItem.sEncrypt;
        }

        private void BackupPlanLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Cancel is placed before OK. Each button sets DialogResult before closing the dialog.
        /// </summary>
        private bool showWarnDeleteDialog()
        {
            ModernDialog WarnDeleteDialog = new ModernDialog
            {
                Title = Win_Elite_App.Resources.Resources.LWarning,
                Content = Win_Elite_App.Resources.Resources.MSG_DeleteTask,
                SizeToContent = SizeToContent.WidthAndHeight
            };
            // Each button gets a new Style based on the application-level "PawButton" resource.
            // FindResource throws if that key is absent.
            Button okbtn = new Button() { Content = Win_Elite_App.Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button cancelbtn = new Button() { Content = Win_Elite_App.Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            okbtn.Click += (ss, ee) => { WarnDeleteDialog.DialogResult = true; WarnDeleteDialog.Close(); };
            cancelbtn.Click += (ss, ee) => { WarnDeleteDialog.DialogResult = false; WarnDeleteDialog.Close(); };
            // The array order sets the on-screen button order.
            WarnDeleteDialog.Buttons = new[] { cancelbtn, okbtn };
            WarnDeleteDialog.ShowDialog();
            return WarnDeleteDialog.DialogResult.Value;
        }

        /// <summary>
        /// Clicking a row stores its name as the OTB key and clears the flag on every other row,
        /// leaving the clicked row's own flag as it is. Items.Refresh is needed because bOTB raises
        /// no change notification.
        /// </summary>
        private void DataGrid_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BackupPlan p = BackupPlanListView.SelectedItem as BackupPlan;
            if (p != null)
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, p.sPlanName);
                foreach (BackupPlan row in BackupPlanListView.Items)
                {
                    if (row != p)
                    {
                        row.bOTB = false;
                    }
                }
                TBSelectTask.Text = "OTB Task:" + p.sPlanName;
                BackupPlanListView.Items.Refresh();
                // Enabling Next is deferred to the dispatcher, so it runs after the current mouse
                // input has been processed.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    nextBtn.IsEnabled = true;
                }));
            }
        }

        /// <summary>
        /// A checked box makes its row the only OTB task and saves its name. Any other state clears
        /// the saved key to "" and unflags that row. The cast assumes the sender is a CheckBox
        /// whose DataContext is a BackupPlan.
        /// </summary>
        private void OTB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            BackupPlan p = checkBox.DataContext as BackupPlan;
            if (checkBox.IsChecked == true)
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, p.sPlanName);
                foreach (BackupPlan row in BackupPlanListView.Items)
                {
                    if (row != p)
                    {
                        row.bOTB = false;
                    }
                }
            }
            else
            {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, "");
                p.bOTB = false;
            }
            // Needed because only sTaskAction raises PropertyChanged, so the bOTB changes would
            // not reach the checkboxes otherwise.
            BackupPlanListView.Items.Refresh();
        }

        private void SwitchBtn_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void SwitchBtn_UnChecked(object sender, RoutedEventArgs e)
        {

        }

        private void BackupPg_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // LoadPlans has its own catch, so this one only sees exceptions thrown outside its
                // try block.
                LoadPlans();
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Load Backup Plan Fail", ex.ToString());
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the DataGridRow that contains it
        /// and toggles that row's details. If no row is found, nothing happens.
        /// </summary>
        private void ShowHideDetails(object sender, RoutedEventArgs e)
        {
            for (Visual v = sender as Visual; v != null; v = VisualTreeHelper.GetParent(v) as Visual)
                if (v is DataGridRow)
                {
                    var row = (DataGridRow)v;
                    row.DetailsVisibility = row.DetailsVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    return;
                }
                    
        }

        private void DisDetailBTN_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Visible, including Hidden, toggles to Visible.
            Visibility row = DisDetail.Visibility;
            DisDetail.Visibility = row == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        }

        /// <summary>
        /// Turning OTB on restores the dark text, re-enables the list and persists "TRUE" under the
        /// enable key.
        /// </summary>
        private void EnableOTBBTN_Checked(object sender, RoutedEventArgs e)
        {
            TBSelectTask.Foreground = (Brush)new BrushConverter().ConvertFrom("#333333");
            BackupPlanListView.IsEnabled = true;
            global_var.bEnableOTB = true;
            RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBEnable, "TRUE");
        }

        /// <summary>
        /// Turning OTB off greys the text, locks the list and persists "FALSE".
        /// </summary>
        private void EnableOTBBTN_UnChecked(object sender, RoutedEventArgs e)
        {
            TBSelectTask.Foreground = (Brush)new BrushConverter().ConvertFrom("#8e8e93");
            BackupPlanListView.IsEnabled = false;
            global_var.bEnableOTB = false;
            RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBEnable, "FALSE");
        }

        /// <summary>
        /// Marks the backup flow as started from this page before handing over to
        /// LoremIpsumList.Current.
        /// </summary>
        private void AddTaskButton_Click(object sender, RoutedEventArgs e)
        {
            global_var.bOTBFrom = true;
            LoremIpsumList p = LoremIpsumList.Current;
            p.gobackup();
        }

        /// <summary>
        /// Same steps as AddTaskButton_Click.
        /// </summary>
        private void AddBackupTaskButton_Click(object sender, RoutedEventArgs e)
        {
            global_var.bOTBFrom = true;
            LoremIpsumList p = LoremIpsumList.Current;
            p.gobackup();
        }
        /// <summary>
        /// Records the intro as done and stores global_var.OTBSolution as the OTB type. The service
        /// is stopped and started only after these INI writes.
        /// </summary>
        private void AfterCompleteIntro()
        {
            readyTask.Visibility = Visibility.Collapsed;
            ReadyPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Visible;
            defaultTask.Visibility = Visibility.Visible;
            global_var.bEnableOTB = true;
            RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelpDone, "TRUE");

            RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBType, global_var.OTBSolution);

            RebootService rs = new RebootService();
            rs.stopService("OTBservice");
            rs.startService("OTBservice");
        }

        private void DoneBtn_Click(object sender, RoutedEventArgs e)
        {
            AfterCompleteIntro();
        }

        /// <summary>
        /// Clears the help-done flag, help image, OTB key and OTB type, then restarts the service.
        /// The timer is stopped and a fresh page is nested as this page's content; its constructor
        /// sees help not done and shows the carousel. The visibility changes made here apply to
        /// this instance only.
        /// </summary>
        void ResetWhenNeeded()
        {
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelpDone, "FALSE");
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelp, "");
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, "");
                RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBType, "");
                global_var.bOTBDone = false;
                RebootService rs = new RebootService();
                rs.stopService("OTBservice");
                rs.startService("OTBservice");
                DeviceControl.Visibility = Visibility.Collapsed;
                DeviceControlSP.Visibility = Visibility.Visible;
                DeviceControlGR.Visibility = Visibility.Collapsed;
                AddPlanPanel.Visibility = Visibility.Visible;
                _timer.Stop();
                this.Content = new OTBPg();
        }

        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            ResetWhenNeeded();
        }

        /// <summary>
        /// Runs every second from the timer. The static bCheckDevice flag records whether the
        /// device-check screen is up. With no drive, the current content is saved and OTBCheck is
        /// shown once. When a drive appears, the saved content comes back. OTBCheck's scan event
        /// simply reruns this check.
        /// </summary>
        private void CheckDevice()
        {
            try
            {
                if (!CheckTranscendUSB())
                {
                    if (!global_var.bCheckDevice)
                    {
                        prevContent = this.Content;
                        OTBCheck otbCheck = new OTBCheck();
                        otbCheck.OnScanSetting += delegate (Object senser, EventArgs e)
                        {
                            CheckDevice();
                        };
                        this.Content = otbCheck;
                        global_var.bCheckDevice = true;
                    }
                }
                else
                {
                    if (global_var.bCheckDevice)
                    {
                        this.Content = prevContent;
                        global_var.bCheckDevice = false;
                    }
                }
            }
            catch (Exception e)
            {
                // WMI and content errors are reported to App Center Crashes instead of stopping
                // the timer.
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Looks at two WMI sources and returns true on the first match, so the second query runs
        /// only when the disk-model check finds nothing.
        /// </summary>
        public static bool CheckTranscendUSB()
        {
            List<string> driveModels = new List<string>();
            using (var DriveModel = new ManagementObjectSearcher("Select * from Win32_DiskDrive"))
            {
                ManagementObjectCollection asset_drives = DriveModel.Get();
                foreach (ManagementObject drive in asset_drives)
                {
                    try
                    {
                        // Drives whose Model property is missing or throws are skipped by the
                        // empty catch.
                        driveModels.Add(drive["Model"].ToString());
                    }
                    catch (Exception)
                    {
                    }
                }
                asset_drives.Dispose();
            }
            bool CheckTranscend = false;
            if (driveModels.Count > 0)
            {
                foreach (string row in driveModels)
                {
                    // Case-insensitive substring test against a fixed set of model-name fragments.
                    // Any single match is enough.
                    if (row.ToLower().Contains("storejet") || row.ToLower().Contains("jetflash") || row.ToLower().Contains("esd") || row.ToLower().Contains("jdg") || row.ToLower().Contains("jetdrive"))
                    {
                        CheckTranscend = true;
                    }
                }
            }

            if (CheckTranscend)
            {
                return CheckTranscend;
            }

            ManagementObjectCollection col;
            // The searcher is disposed here, but the collection it returned is read after this
            // block and disposed explicitly at the end.
            using (var USBDevices = new ManagementObjectSearcher("Select Dependent from Win32_USBControllerDevice"))
            {
                col = USBDevices.Get();
            }
            List<string> USBmodels = new List<string>();
            foreach (ManagementObject item in col)
            {
                try
                {
                    string data = item["Dependent"].ToString();
                    // Matches fixed vendor/product identifier substrings in each device's
                    // Dependent path. Matching entries are collected and only their count is used.
                    if (data.Contains("VID_8564&PID_1000") || data.Contains("VID_2174&PID_2000") || data.Contains("VID_174C&PID_2000") || data.Contains("VEN_SMI&PROD_USB_DISK"))
                    {
                        USBmodels.Add(data);
                    }
                }
                catch (Exception)
                {
                }
            }
            col.Dispose();
            if (USBmodels.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Device polling runs on every tick. Plans are reloaded only when global_var.bOTBEvt is
        /// raised, and the flag is cleared afterwards so each event triggers one reload.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            CheckDevice();

            if (global_var.bOTBEvt)
            {
                LoadPlans();
                BackupPlanListView.Items.Refresh();
                global_var.bOTBEvt = false;
            }
        }

        /// <summary>
        /// One list row, with every value preformatted as display text. Only sTaskAction raises
        /// PropertyChanged, so changes to other properties need Items.Refresh to show.
        /// </summary>
        public class BackupPlan : INotifyPropertyChanged
        {
            private string str_sTaskAction;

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

            public string sTaskAction
            {
                get
                {
                    return str_sTaskAction;
                }
                set
                {
                    str_sTaskAction = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("sTaskAction"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Does nothing when no handler is attached.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
        }
    }
}
