using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.IO;
using zip = SevenZip;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Diagnostics;

using System.Timers;
using System.Globalization;
using System.Windows.Media.Animation;

using win_elite_csharp.NamePipe;
using win_elite_csharp.Utilities;

using System.Management;

using System.Threading;

namespace win_elite_csharp
{
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using Microsoft.Win32;
	using System.Windows.Media;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
    {
        #region "Define Class Instance"
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenu TrayContextMenu;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        public BackupPg backupPg;
        public RestorePg restorePg;
        public SyncPg syncPg;
        public EncryptPg encryptPg;
        public DecryptPg decryptPg;
        public CloudPg cloudPg;
        public SecurityPg securityPg;
        private Grid homePg;
        private PipeServer _pipeServer;
        private String ShortcutTriggeredPlan = String.Empty;
        private System.Timers.Timer ScheduleTimer;
        private String lastCheckScheduleTime = String.Empty;
        private Object _locker = new Object();
        #endregion

        #region "Define Variable"
        public List<BackupProcess> BackupProcessList = new List<BackupProcess>(); 

        public bool b_OTB_staus = false;
        public System.Timers.Timer OTB_Timer;
        private Object otb_locker = new Object();
        private Object scanusb_locker = new Object();
        public OTB_Checker OTB_Monitor = new OTB_Checker();
        public string IniOTBSection = "OTBPlan";
        public string IniOTBKey = "Name";
        public ManagementEventWatcher m_DiskInsert = null;
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");

        public List<string> ExternalHDDList = new List<string>();
        private Thread t_getEXHDD;
        private Thread t_checkSecurityDevice;

        public static GoogleTracker Gtracker;
        #endregion


		public MainWindow()
        {
            //init ga tracker

            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");

            Gtracker.trackEventAsync(Category.OSVersion, Gtracker.OSVerInfo(), null, null);

            //get external hdd list
            t_getEXHDD = new Thread(GetEXHDD);
            t_getEXHDD.Start();

            //start hidden when set to launch minimized
            if (RwIni.ReadValue("Setting", "Minimized").Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
            {
                this.Hide();
            }

            this.InitializeComponent();
            this.InitializeTrayIcon();

            if (AppLog.IsDebugMode)
            {
                this.Title = "Harbor Backup Debug Version";
            }

            AppLog.LogIN(Application.Current.FindResource("MSG_TranscendBackupUtilityStart").ToString());

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.CheckINIExist();

            //init main page
            homePg = (Grid)this.Content;
            // BackupPg is created here. The OTB, pipe and shortcut handlers call backupPg
            // directly, so this must run before those sources are started.
            SelectUIPage(UIPage.BackupPage);

            _pipeServer = new PipeServer();
            _pipeServer.Listen(PipeDef._ElitePipeName);
            _pipeServer.PipeMessage_GetPlanName += new DelegateMessage_GetPlanName(_pipeServer_PipeMessage);

            //start scheduled timer
            ScheduleTimer = new System.Timers.Timer();
            // The schedule check runs every 10 s, which is well under a minute, so no scheduled
            // minute is missed.
            ScheduleTimer.Interval = 10000;
            ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(ScheduleTimerHandler);
            ScheduleTimer.Start();

            //start otb timer
            OTB_Timer = new System.Timers.Timer();
            // The one-touch button is polled every 100 ms.
            OTB_Timer.Interval = 100;
            OTB_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OTBTimerHandler);
            OTB_Timer.Start();

            //get realtime backup plans
            GetRealTimeBackupPlans();

            //check any Security device connected 
            t_checkSecurityDevice = new Thread(CheckSecurityDevice);
            t_checkSecurityDevice.Start();

            // The sync page is created eagerly rather than on first view, so it exists before any
            // user navigation.
            syncPg = new SyncPg(this);

            // WMI is polled every 2 s for new disk-to-partition links, which appear when a drive
            // is attached. Each arrival triggers a USB rescan.
            WqlEventQuery wep2 = new WqlEventQuery();
            wep2.EventClassName = "__InstanceCreationEvent";
            wep2.WithinInterval = new TimeSpan(0, 0, 2);
            wep2.Condition = "TargetInstance ISA 'Win32_DiskDriveToDiskPartition'";
            m_DiskInsert = new ManagementEventWatcher(wep2);
            m_DiskInsert.EventArrived += new EventArrivedEventHandler(this.USBInsertHandle);
            m_DiskInsert.Start();
            CheckAppVersion.CheckEliteVersion(true);
		}

        #region for security page
        public void SecurityUIChange()
        {
            if (securityPg != null)
            {
                securityPg.ChangeTextWithLanguage();

                securityPg.DiskInsertHandle(null, null);
            }
        }
        #endregion

        #region "USB Insert Event"
        public void USBInsertHandle(object sender, EventArrivedEventArgs e)
        {
            // WMI events arrive on their own threads, so ScanUSB calls are serialized.
            lock (scanusb_locker)
            {
                OTB_Monitor.ScanUSB();
            }
        }
        #endregion

        #region GetEXHDD
        public void GetEXHDD()
        {
            //get external hard disk logical name
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject drive in searcher.Get())
            {
                // USB and SCSI interface types are treated as external disks. Each one's
                // partitions are then followed to their logical drive letters, stored as "E:\"
                // style roots.
                if (drive.Properties["InterfaceType"].Value.ToString().Contains("USB") ||
                   drive.Properties["InterfaceType"].Value.ToString().Contains("SCSI"))
                {
                    ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + drive.Properties["DeviceID"].Value + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");

                    foreach (ManagementObject managementObject in partitionSearcher.Get())
                    {
                        var managementObjectLogical = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + managementObject["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
                        foreach (ManagementObject disk in managementObjectLogical.Get())
                        {
                            // This adds to the list from a worker thread with no lock, and nothing
                            // clears the list before adding.
                            ExternalHDDList.Add(disk["Name"].ToString()+"\\");
                        }
                    }
                }
            }
        }
        #endregion

        #region Check Security Device
        public void CheckSecurityDevice()
        {
            //To get the object collection
            bool b_secdevice = false;
            ManagementObjectSearcher WmiSearch = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");

            foreach (ManagementObject ItemDisk in WmiSearch.Get())
            {
                if (ItemDisk["Name"] != null)
                {
                    string deviceDirName = ItemDisk["Name"].ToString();
                    string fwDisk = GetDiskFWInfo(deviceDirName);

                    // Firmware strings of 3 characters or fewer are ignored. Only the last
                    // character is examined; an "S" there marks a security-capable drive and shows
                    // the Security tab.
                    if (fwDisk.Length > 3)
                    {
                        string fwlastBeforeSpace = fwDisk.Substring(fwDisk.Length - 1, 1);

                        if (fwlastBeforeSpace == "S")
                        {
                            // This runs on a worker thread, so the panel must be changed through
                            // the Dispatcher. Invoke blocks until the UI thread applies it.
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                this.SecurityStackPN.Visibility = Visibility.Visible;
                            }
                               ));
                            b_secdevice = true;
                            break;
                        }
                    }//end if (fwDisk.Length > 3)
                }//end if (ItemDisk["Name"] != null)
            }

            // The tab is only ever made visible here, never collapsed again, so removing the drive
            // leaves the tab shown until restart.
            if (b_secdevice)
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    this.SecurityStackPN.Visibility = Visibility.Visible;
                }
                             ));
            }
        }
        #endregion

        #region "OTB Event"
        public void OTBTimerHandler(object sender, EventArgs e)
        {
            lock (otb_locker)
            {
                try
                {
                    // The timer polls every 100 ms, and the lock keeps ticks from running the
                    // check at the same time. After a trigger, the 3 s sleep holds the lock, so a
                    // held button is not reported again for that time.
                    if (OTB_Monitor.GetOTB())
                    {

                        Gtracker.trackEventAsync(Category.OTBAction, WhatEvent.OTBTriggered, null, null);
                        AppLog.LogIN("OTB Triggered");

                        //do One Touch Backup
                        if (((App)Application.Current).Copying == true)
                        {
                            System.Windows.MessageBox.Show((string)Application.Current.FindResource("MSG_BackupProcessing"), "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            RegistryKey k1 = null;
                            k1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

                            // The one-touch plan is stored in Setting.ini by display name. It is
                            // resolved to its registry GUID by matching the "Name" value of each
                            // plan key, and the first match wins.
                            String OTBtriggeredPlanName = RwIni.ReadValue(IniOTBSection, IniOTBKey);
                            String OTBtriggeredPlanGUID = string.Empty;

                            foreach (string item in k1.GetSubKeyNames())
                            {
                                RegistryKey k2 = k1.OpenSubKey(item);

                                string s_name = k2.GetValue("Name") as string;

                                if (s_name != null && s_name.Equals(OTBtriggeredPlanName))
                                {
                                    OTBtriggeredPlanGUID = Path.GetFileNameWithoutExtension(k2.Name);
                                    break;
                                }
                            }

                            // Nothing is started when no plan carries the configured name,
                            // including when the ini entry is empty and no plan has an empty name.
                            if (OTBtriggeredPlanGUID != null && OTBtriggeredPlanGUID != String.Empty)
                            {
                                backupPg.ShortCutTriggerBackup(OTBtriggeredPlanGUID);
                            }
                        }
                        System.Threading.Thread.Sleep(3000);
                    }


                }
                catch (Exception)
                {

                }
            }

        }
        #endregion

        #region "Schedule Event"
        public void ScheduleTimerHandler(object sender, EventArgs e)
        {
            // The time is formatted to the minute in en-US 12-hour form, e.g. "02:30 PM". It must
            // match the ScheduleTime strings stored in the registry exactly, so the culture must
            // not follow the user's locale.
            string time_now = DateTime.Now.ToString("hh:mm tt", CultureInfo.CreateSpecificCulture("en-US"));

            // System.Timers callbacks run on thread-pool threads and can overlap, so the
            // compare-and-update of lastCheckScheduleTime is done under a lock.
            lock (_locker)
            {
                // The timer fires every 10 s, so one minute string is seen about six times.
                // Remembering the last minute handled makes each schedule fire only once per
                // minute. The very first tick records the minute and also falls through to the
                // check.
                if (lastCheckScheduleTime == String.Empty)
                {
                    lastCheckScheduleTime = time_now;
                }
                else
                {
                    if (lastCheckScheduleTime.Equals(time_now))
                    {
                        return;
                    }
                    else
                    {
                        lastCheckScheduleTime = time_now;
                    }
                }
            }


            RegistryKey k1 = null;
            k1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

            foreach (string item in k1.GetSubKeyNames())
            {
                RegistryKey k2 = k1.OpenSubKey(item);

                // ScheduleType is unboxed straight to int, so a plan key without it, or with a
                // non-DWORD value, throws. There is no catch here, so the rest of the plans for
                // this tick are skipped.
                int ScheduleType = (int)k2.GetValue("ScheduleType");
                // 0 means no schedule; 1 runs daily, 2 on marked weekdays, 3 on marked days of the
                // month.
                if (ScheduleType == 0)
                    continue;

                string ScheduleTime = k2.GetValue("ScheduleTime") as string;
                string guid = Path.GetFileNameWithoutExtension(k2.Name);

                if (time_now.Equals(ScheduleTime))
                {
                    switch (ScheduleType)
                    {
                        case 1:
                            LaunchScheduledWork(guid);
                            break;
                        case 2:
                            String dayOfWeek = k2.GetValue("ScheduleDayOfWeek") as string;
                            // ScheduleDayOfWeek is a string of '0'/'1' flags indexed by DayOfWeek,
                            // where Sunday = 0. For example, "0100000" runs on Mondays only. A
                            // string shorter than 7 characters throws on later days.
                            if (dayOfWeek[(int)DateTime.Now.DayOfWeek].Equals('1'))
                            {
                                LaunchScheduledWork(guid);
                            }
                            break;
                        case 3:
                            String dayOfMonth = k2.GetValue("ScheduleDayOfMonth") as string;
                            // The index is DateTime.Now.Day, which runs 1..31, so flag 0 is never
                            // read. The string needs at least 32 characters; for example, the 15th
                            // checks character 15.
                            if (dayOfMonth[DateTime.Now.Day].Equals('1'))
                            {
                                LaunchScheduledWork(guid);
                            }
                            break;
                    }

                }


            }

        }
        #endregion

        public void LaunchScheduledWork(String ID)
        {
            Dispatcher.BeginInvoke(
           new Action(() =>
           {
               ScheduleTaskWindow _schTask = new ScheduleTaskWindow(ID, false);
               _schTask.Visibility = Visibility.Visible;
               _schTask.Show();
           }));
        }

        public void _pipeServer_PipeMessage(string args)
        {
            // The pipe callback arrives off the UI thread. BeginInvoke moves the work to the
            // Dispatcher without blocking the pipe listener.
            Dispatcher.BeginInvoke(
           new Action(() =>
           {
               // Pipe messages can carry trailing NULs from a fixed-size buffer, so they are
               // stripped before comparing. "<BringToTop>" is sent to restore the window; any
               // other message is treated as a plan GUID.
               if (args.Replace("\0", "").Equals("<BringToTop>"))
               {
                   this.WindowShow();
                   return;
               }
               if (((App)Application.Current).Copying)
               {
                   System.Windows.MessageBox.Show((string)Application.Current.FindResource("MSG_BackupProcessing"), "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                   return;
               }
               ShortcutTriggeredPlan = args.Replace("\0", "");


               // The plan is started only if its GUID names an existing key under BackupPlan.
               // Otherwise the user gets an error instead of a failed job.
               RegistryKey myReg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ShortcutTriggeredPlan);

               if (myReg != null)
               {
                   backupPg.ShortCutTriggerBackup(ShortcutTriggeredPlan);
               }
               else
               {
                   System.Windows.MessageBox.Show((string)Application.Current.FindResource("MSG_CannotGetJobCorrectly"), "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
               }
           }));
        }

        #region first launch
        private void CheckINIExist()
        {
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini"))
            {
                RWIni MyIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");
                MyIni.WriteValue("Record", "Launched", "Start");
            }
        }
        #endregion

        #region Check whether the working device is a supported device
        private bool CheckTranscendUSB()
        {
            List<string> modelStr = new List<string>();

            using (var searcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive where InterfaceType='USB'"))
            using (var collection = searcher.Get())
                foreach (var device in collection)
                {
                    modelStr.Add((string)device["Model"]);
                }

            foreach (string str in modelStr)
            {
                if (str.ToLower().Contains("storejet") || str.ToLower().Contains("jetflash") || str.ToLower().Contains("esd"))
                {
                    return true;
                }
            }

            using (var searcher = new ManagementObjectSearcher("Select * from Win32_USBHub Where DeviceID Like '%VID_8564&PID_1000%'"))
            using (var collection = searcher.Get())
            {
                if (collection.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region disk firmware info

        private string GetDiskFWInfo(string DeviceID)
        {
            ATA.ATAClass AC = new ATA.ATAClass();
            Byte[] returnByteArray = new Byte[512];

            int cycleCount = 0;

            IntPtr Ptr = System.IntPtr.Zero;

            // Loops while the handle is zero, which is how it starts, or -1 (INVALID_HANDLE_VALUE)
            // for at most 10 tries. The zero test has no retry cap, so a CreateFile that keeps
            // returning zero keeps this loop spinning with a 200 ms sleep per pass.
            while (Ptr.ToString() == "-1" && cycleCount < 10 || Ptr == IntPtr.Zero )
            {
                Ptr = ATA.ATAClass.CreateFile(DeviceID,
                ATA.ATAClass.EFileAccess.GenericAll, ATA.ATAClass.EFileShare.Read | ATA.ATAClass.EFileShare.Write, IntPtr.Zero,
                ATA.ATAClass.ECreationDisposition.OpenExisting, ATA.ATAClass.EFileAttributes.NoBuffering | ATA.ATAClass.EFileAttributes.RandomAccess, IntPtr.Zero);
                Thread.Sleep(200);
                cycleCount++;
            }

            // Ptr may still be -1 after ten failed tries. The identify read and CloseHandle then
            // run on an invalid handle, and the buffer keeps whatever the read left in it.
            AC.ReadID_SCSI(Ptr, ref returnByteArray);

            ATA.ATAClass.CloseHandle(Ptr);

            string fw = "";

            // The identify data stores each 16-bit word with its two ASCII characters swapped, so
            // each pair is emitted high byte first. Bytes 46..53 are four words, giving 8
            // characters.
            for (int i = 46; i < 54; i += 2)
            {
                fw = fw + System.Convert.ToString((char)returnByteArray[i + 1]) + System.Convert.ToString((char)returnByteArray[i]);
            }
            // Trimming before removing NULs means NULs inside the string are dropped but spaces
            // next to them can survive. Callers compare only the last character, so the order
            // matters.
            fw = fw.Trim().Replace("\0", "");

            return fw;
        }
        #endregion

        #region Tray Icon

        private void InitializeTrayIcon()
        {
            TrayContextMenu = new System.Windows.Forms.ContextMenu();
            menuItem1 = new System.Windows.Forms.MenuItem();
            menuItem2 = new System.Windows.Forms.MenuItem();

            // Initialize menuItem1
            menuItem1.Index = 0;
            menuItem1.Text = (string)Application.Current.FindResource("LOpen");
            menuItem1.Click += new System.EventHandler(Show_Click);

            // Initialize menuItem2
            menuItem2.Index = 1;
            menuItem2.Text = (string)Application.Current.FindResource("LExit");
            menuItem2.Click += new System.EventHandler(Exit_Click);

            // Add menuItems to the ContextMenu
            TrayContextMenu.MenuItems.Add(menuItem1);
            TrayContextMenu.MenuItems.Add("-");
            TrayContextMenu.MenuItems.Add(menuItem2);

            // Create the NotifyIcon.
            notifyIcon = new System.Windows.Forms.NotifyIcon();

            // The Icon property sets the icon that will appear
            // in the systray for this application.
            notifyIcon.Click += new System.EventHandler(notifyIcon_Click);

            notifyIcon.Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("/Resource/elite.ico", UriKind.Relative)).Stream);

            // The ContextMenu property sets the menu that will
            // appear when the systray icon is right clicked.
            notifyIcon.ContextMenu = TrayContextMenu;

            // The Text property sets the text that will be displayed,
            // in a tooltip, when the mouse hovers over the systray icon.
            notifyIcon.Text = "Harbor Backup";
            notifyIcon.Visible = true;
        }

        protected void Exit_Click(Object sender, EventArgs e)
        {
            this.Close();
        }

        protected void Hide_Click(Object sender, EventArgs e)
        {
            this.Hide();
        }

        protected void Show_Click(Object sender, EventArgs e)
        {
            WindowShow();
        }
		#endregion

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
			{
				this.DragMove();
			}
        }

		private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
		{
            Hide();
		}

		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			// Hide the taskbar icon after the form is closed. 
            if (notifyIcon != null && notifyIcon != null)
            {
                notifyIcon.Dispose();
            }

            AppLog.LogIN(Application.Current.FindResource("MSG_TranscendBackupUtilityClose").ToString());
            // The tray icon is disposed before exiting so it does not remain in the notification
            // area.
            System.Environment.Exit(0);
		}

		private void notifyIcon_Click(object sender, EventArgs e)
		{
			WindowShow();
		}

		private void OnClosed(object sender, EventArgs e)
		{
            AppLog.LogIN(Application.Current.FindResource("MSG_TranscendBackupUtilityClose").ToString());

            if (notifyIcon != null)
                notifyIcon.Dispose();


            // Environment.Exit ends the process even though the timers, the pipe listener and the
            // WMI watcher are still running.
            System.Environment.Exit(System.Environment.ExitCode);
		}

		public void WindowShow()
		{
			if (!this.IsVisible)
			{
				this.Show();
			}

			if (this.WindowState == WindowState.Minimized)
			{
				this.WindowState = WindowState.Normal;
			}

			this.Activate();
			this.Focus();
		}

		private void BackupFunctionBtn_Click(object sender, RoutedEventArgs e)
		{
            // homePg is set in the constructor, so this fallback applies only if that has been
            // cleared.
            if (homePg == null) 
            {
                homePg = (Grid)FunctionFrame.Content;
            }
			SelectUIPage(UIPage.BackupPage);
		}

        public void BackToHome()
		{
            this.Content = homePg;
		}

		public void SelectUIPage(UIPage SelectedPage)
		{
			switch (SelectedPage)
			{
				case UIPage.HomePage:
                    FunctionFrame.Content = homePg;
					break;
				case UIPage.BackupPage:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewBackup, null, null);
                    if (backupPg == null)
                    {
                        backupPg = new BackupPg(this);
                    }
                    FunctionFrame.Content = backupPg;
					break;
				case UIPage.RestorePage:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewRestore, null, null);
                    if (restorePg == null)
                    {
                        restorePg = new RestorePg(this);
                    }
                    FunctionFrame.Content = restorePg;
					break;
				case UIPage.SyncPage:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewSync, null, null);
                    if (syncPg == null)
                    {
                        syncPg = new SyncPg(this);
                    }
                    FunctionFrame.Content = syncPg;
					break;
				case UIPage.EncryptPg:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewEncrypt, null, null);
                    if (encryptPg == null)
                    {
                        encryptPg = new EncryptPg(this);
                    }
                    FunctionFrame.Content = encryptPg;
					break;
				case UIPage.DecryptPg:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewDecrypt, null, null);
                    if (decryptPg == null)
                    {
                        decryptPg = new DecryptPg(this);
                    }
                    FunctionFrame.Content = decryptPg;
					break;
				case UIPage.CloudPage:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewCloud, null, null);
                    if (cloudPg == null)
                    {
                        cloudPg = new CloudPg(this);
                    }
                    FunctionFrame.Content = cloudPg;
					break;
				case UIPage.SecurityPage:
                    Gtracker.trackEventAsync(Category.View, WhatEvent.ViewSecurity, null, null);
                    // Opening the security page aborts the external-disk scan if it is still
                    // running. IsAlive is read before the null test, so a null thread would throw
                    // here.
                    if (t_getEXHDD.IsAlive && t_getEXHDD != null)
                    {
                        t_getEXHDD.Abort();
                    }

                    if (securityPg == null)
                    {
                        securityPg = new SecurityPg(this);
                    }
                    FunctionFrame.Content = securityPg;
					break;
				default:
                    FunctionFrame.Content = homePg;
					break;
			}
		}

        public void TriggerBackupPg()
        {
            backupPg.LoadPlans();
        }

        public void GetRealTimeBackupPlans()
        {
            RegistryKey k1 = null;
            k1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

            foreach (string item in k1.GetSubKeyNames())
            {
                RegistryKey k2 = k1.OpenSubKey(item);

                string guid = Path.GetFileNameWithoutExtension(k2.Name);

                try
                {
                    //checking sync and destination plan
                    string destination_plan = k2.GetValue("Destination") as string;
                    RegistryKey k3 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
                    string sourceInSync = k3.GetValue("Source") as string;
                    string destInSync = k3.GetValue("Destination") as string;

                    // Plans whose destination is either end of the Sync task are left out of
                    // real-time watching. Any failure reading these keys, such as a missing Sync
                    // key, is ignored and the plan is still considered.
                    if (destination_plan.Equals(sourceInSync) || destination_plan.Equals(destInSync))
                    {
                        //this is destination plan in task sync, do nothing
                        continue;
                    }
                }
                catch { }
                

                // RealtimeSync is unboxed as int only after a null check, so plans without the
                // value are skipped.
                if (k2.GetValue("RealtimeSync") != null && (int)k2.GetValue("RealtimeSync") == 1)
                {
                    BackupProcess backupProcess = new BackupProcess();
                    backupProcess.SetupPlanContents(guid);
                    BackupProcessList.Add(backupProcess);
                    // The process is added to the list before it starts watching, so
                    // ReGetRealTimeBackupPlans can dispose of it.
                    backupProcess.SetRealtimeBackup();

                    try
                    {
                        String lastSync = k2.GetValue("LastSyncTime") as string;
                        // A plan that has never synced gets an immediate full run to create the
                        // base copy. Later changes are then handled by the real-time watcher.
                        if (lastSync == null  || lastSync == "" || lastSync == String.Empty)
                        {
                            ScheduleTaskWindow _schTask = new ScheduleTaskWindow(guid, true);
                            _schTask._mainWnd = this;
                            _schTask.Visibility = Visibility.Visible;
                            _schTask.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Do Realtime Backup 1st Time base task fail", ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Every existing watcher is disposed before the registry is re-read. Otherwise, edited
        /// plans would be watched twice.
        /// </summary>
        public void ReGetRealTimeBackupPlans()
        {
            if (BackupProcessList != null && BackupProcessList.Count > 0)
            {
                foreach (BackupProcess item in BackupProcessList)
                {
                    item.Dispose();
                }
                BackupProcessList.Clear();
            }
            GetRealTimeBackupPlans();
        }

        #region click event handle

        #region  Restore
        private void RestoreStackPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RestoreStackPN.Style = this.FindResource("RestorePanelSelected") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.RestorePage);
        }
        #endregion

        #region  Backup
        private void BackupStackPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BackupStackPN.Style = this.FindResource("BackupPanelSelected") as Style;
            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.BackupPage);
        }
        #endregion

        #region Sync

        private void SyncStackPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SyncStackPN.Style = this.FindResource("SyncPanelSelected") as Style;
            
            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.SyncPage);
        }

        #endregion 

        #region  Encrypt
        private void EncryptPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EncryptPN.Style = this.FindResource("EncryptPanelSelected") as Style;

            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.EncryptPg);
        }
        #endregion



        #region  Decrypt
        private void DecryptPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DecryptPN.Style = this.FindResource("DecryptPanelSelected") as Style;

            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.DecryptPg);
        }
        #endregion

        #region  Cloud
        private void CloudStackPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloudStackPN.Style = this.FindResource("CloudPanelSelected") as Style;

            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelStyle") as Style;

            this.SelectUIPage(UIPage.CloudPage);
        }
        #endregion

        #region  Security
        private void SecurityStackPN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RestoreStackPN.Style = this.FindResource("RestorePanelStyle") as Style;
            BackupStackPN.Style = this.FindResource("BackupPanelStyle") as Style;
            SyncStackPN.Style = this.FindResource("SyncPanelStyle") as Style;
            EncryptPN.Style = this.FindResource("EncryptPanelStyle") as Style;
            DecryptPN.Style = this.FindResource("DecryptPanelStyle") as Style;
            CloudStackPN.Style = this.FindResource("CloudPanelStyle") as Style;
            SecurityStackPN.Style = this.FindResource("SecurityPanelSelected") as Style;

            this.SelectUIPage(UIPage.SecurityPage);
        }
        #endregion

        #endregion

        #region click others

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resource/Images/TS_Elite_BG.png", UriKind.RelativeOrAbsolute)));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resource/Images/TS_Elite_BG-2.png", UriKind.RelativeOrAbsolute)));
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resource/Images/TS_Elite_BG-3.png", UriKind.RelativeOrAbsolute)));
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckAppVersion.LaunchCurrentWeb();
        }

        private void SettingBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingWindow settingWindow = new SettingWindow(this);
            settingWindow.Owner = this;
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingWindow.ShowDialog();
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            aboutWindow.ShowDialog();
        }
        #endregion

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A plan GUID passed on the command line is started once the window has loaded, so
            // that backupPg already exists.
            if (((App)Application.Current).ShortCutPlan != String.Empty)
            {
                ShortcutTriggeredPlan = ((App)Application.Current).ShortCutPlan;
                RegistryKey myReg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ShortcutTriggeredPlan);

                if (myReg != null)
                {
                    WindowShow();
                    backupPg.ShortCutTriggerBackup(ShortcutTriggeredPlan);
                }
                else
                {
                    System.Windows.MessageBox.Show((string)Application.Current.FindResource("MSG_CannotGetJobCorrectly"), "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// These values are only switched on by name in SelectUIPage; their numeric order has no
        /// effect there.
        /// </summary>
        public enum UIPage : int
        {
            HomePage,
            BackupPage,
            RestorePage,
            EncryptPg,
            DecryptPg,
            SyncPage,
            CloudPage,
            SecurityPage,
        }
    }
}
