/*
 * The main window starts the program's background services and routes backup-plan requests to the
 * Backup page. The constructor sets up a tray icon, a named-pipe listener, the backup starters and
 * a possible sync resume. Plan GUIDs arrive over the pipe or on the command line. Each is checked
 * for a matching key under BackupPlan in the current user's registry before TriggerShortCutPlan
 * runs it. The pipe message "<BringToTop>" only brings the window forward. The minimize button
 * hides the window to the tray, and the close paths dispose the tray icon and end the whole
 * process.
 */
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
using Microsoft.Win32;
using System.Windows.Controls;
using System.Diagnostics;

using System.Timers;
using System.Globalization;
using System.Windows.Media.Animation;

using Win_Elite_App.NamePipe;
using Win_Elite_App.Pages.Disklock;
using Win_Elite_App.Pages.Preference;
using Win_Elite_App.Pages.Titlelink;
using Win_Elite_App.Utilities;
using FirstFloor.ModernUI.Windows.Controls;

using System.Threading;

namespace Win_Elite_App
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
        /// <summary>
        /// The tray icon, created in InitializeTrayIcon and disposed on both close paths; it is
        /// public and static so code outside this window can reach it.
        /// </summary>
        public static System.Windows.Forms.NotifyIcon ni;
        /// <summary>
        /// The AppUserModelID under which the program's notifications are shown.
        /// </summary>
        public static string myAppID = "GarnoVia.Elite";
        private System.Windows.Forms.ContextMenu TrayContextMenu;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        private PipeServer _pipeServer;
        /// <summary>
        /// GUID of the plan last requested, written by both the pipe handler and MainWindow_Loaded
        /// just before TriggerShortCutPlan is called with it.
        /// </summary>
        private String ShortcutTriggeredPlan = String.Empty;
        #endregion

        #region "Define Variable"
        /// <summary>
        /// Field initializers run before the constructor, so this reader is built even when the
        /// file does not exist yet; CheckINIExist creates the file later.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");
        private global::Common.Common_Function common = new global::Common.Common_Function();

        public static GoogleTracker Gtracker;
        #endregion


		/// <summary>
		/// The order matters: the tray icon exists before any window is shown, and the pipe handler
		/// is attached only after Listen has started.
		/// </summary>
		public MainWindow()
        {
            //init ga tracker

            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");

            // Reports the OS version as a tracker event before the window is even initialized.
            Gtracker.trackEventAsync(Category.OSVersion, Gtracker.OSVerInfo(), null, null);

            this.InitializeComponent();
            this.InitializeTrayIcon();

            if (AppLog.IsDebugMode)
            {
                this.Title = "Harbor Backup Debug Version";
            }

            AppLog.LogIN(Win_Elite_App.Resources.Resources.MSG_TranscendBackupUtilityStart);

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.CheckINIExist();

            // Other processes send either a plan GUID or "<BringToTop>" on this pipe; the message
            // is handled by _pipeServer_PipeMessage.
            _pipeServer = new PipeServer();
            _pipeServer.Listen(PipeDef._ElitePipeName);
            _pipeServer.PipeMessage_GetPlanName += new DelegateMessage_GetPlanName(_pipeServer_PipeMessage);

            // The schedule timer and the one-touch poll start the backup plans.
            StartBackupStarters();

            // A sync that was running when the program closed goes on at start, with the product
            // present.
            if (CheckProduct.bTranscendUSB && Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync") != null)
                Pages.Sync.SyncPg.resumedAtStart = new Pages.Sync.SyncPg();

            // Runs last, once the window, tray icon and pipe are all set up.
            CheckAppVersion.CheckEliteVersion(true);
		}

        /// <summary>
        /// Declared partial, so this call compiles to nothing unless another part of the class
        /// gives it a body.
        /// </summary>
        partial void StartBackupStarters();

        /// <summary>
        /// Runs the backup plan with this GUID at once, on the Backup page.
        /// </summary>
        partial void TriggerShortCutPlan(string planGuid);

        /// <summary>
        /// Whether this machine has a network connection.
        /// </summary>
        public static bool CheckWebConnection()
        {
            return OTPFunctions.ConnectionExists();
        }

        /// <summary>
        /// BeginInvoke queues the work on the window's dispatcher, so the window and message boxes
        /// are touched on the UI thread whatever thread raises the event.
        /// </summary>
        public void _pipeServer_PipeMessage(string args)
        {
            Dispatcher.BeginInvoke(
           new Action(() =>
           {
               // NUL characters are stripped first, so a padded message such as "<BringToTop>\0\0"
               // still matches.
               if (args.Replace("\0", "").Equals("<BringToTop>"))
               {
                   this.WindowShow();
                   return;
               }
               // A plan is refused while a copy is in progress, so only one backup runs at a time.
               if (((App)Application.Current).Copying)
               {
                   System.Windows.MessageBox.Show(Win_Elite_App.Resources.Resources.MSG_BackupProcessing, "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                   return;
               }
               ShortcutTriggeredPlan = args.Replace("\0", "");


               // OpenSubKey returns null when no plan with this GUID is stored, and that case
               // shows an error instead of starting anything.
               RegistryKey myReg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ShortcutTriggeredPlan);

               if (myReg != null)
               {
                   TriggerShortCutPlan(ShortcutTriggeredPlan);
               }
               else
               {
                   System.Windows.MessageBox.Show(Win_Elite_App.Resources.Resources.MSG_CannotGetJobCorrectly, "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
               }
           }));
        }

        #region first launch
        /// <summary>
        /// A missing Setting.ini marks a first launch: the file is created by writing
        /// Record/Launched=Start, and an existing file is left untouched.
        /// </summary>
        private void CheckINIExist()
        {
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini"))
            {
                RWIni MyIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");
                MyIni.WriteValue("Record", "Launched", "Start");
            }
        }
        #endregion

        #region Tray Icon

        /// <summary>
        /// Builds the tray menu with Open and Exit and attaches it to a new NotifyIcon. A left
        /// click on the icon also reopens the window.
        /// </summary>
        private void InitializeTrayIcon()
        {
            TrayContextMenu = new System.Windows.Forms.ContextMenu();
            menuItem1 = new System.Windows.Forms.MenuItem();
            menuItem2 = new System.Windows.Forms.MenuItem();

            // Initialize menuItem1
            menuItem1.Index = 0;
            menuItem1.Text = Win_Elite_App.Resources.Resources.LOpen;
            menuItem1.Click += new System.EventHandler(Show_Click);

            // Initialize menuItem2
            menuItem2.Index = 1;
            menuItem2.Text = Win_Elite_App.Resources.Resources.LExit;
            menuItem2.Click += new System.EventHandler(Exit_Click);

            // Add menuItems to the ContextMenu
            TrayContextMenu.MenuItems.Add(menuItem1);
            // WinForms turns a "-" entry into a separator line between Open and Exit.
            TrayContextMenu.MenuItems.Add("-");
            TrayContextMenu.MenuItems.Add(menuItem2);

            // Create the NotifyIcon.
            ni = new System.Windows.Forms.NotifyIcon();

            // The Icon property sets the icon that will appear
            // in the systray for this application.
            ni.Click += new System.EventHandler(ni_Click);

            // Uses the icon embedded in the running executable, so the tray matches the program's
            // file icon.
            ni.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location);

            // The ContextMenu property sets the menu that will
            // appear when the systray icon is right clicked.
            ni.ContextMenu = TrayContextMenu;

            // The Text property sets the text that will be displayed,
            // in a tooltip, when the mouse hovers over the systray icon.
            ni.Text = "Harbor Backup";
            ni.BalloonTipText = Win_Elite_App.Resources.Resources.MSG_EliteRunning;
            // The icon appears at once and stays in the tray while the window is hidden.
            ni.Visible = true;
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

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check; the frameless window is
        /// dragged by any left press on it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
			{
				this.DragMove();
			}
        }

		/// <summary>
		/// Hiding rather than minimizing removes the window from the taskbar. It comes back through
		/// the tray icon or its Open item.
		/// </summary>
		private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
		{
            Hide();
		}

		/// <summary>
		/// Ends the process directly instead of closing the window, after disposing the tray icon
		/// so it does not linger in the notification area.
		/// </summary>
		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			// Hide the taskbar icon after the form is closed. 
            if (ni != null && ni != null)
            {
                ni.Dispose();
            }

            AppLog.LogIN(Win_Elite_App.Resources.Resources.MSG_TranscendBackupUtilityClose);
            // Environment.Exit stops every thread, including the pipe server's, with exit code 0.
            System.Environment.Exit(0);
		}

		private void ni_Click(object sender, EventArgs e)
		{
			WindowShow();
		}

		/// <summary>
		/// Like CloseBtn_Click, but keeps whatever ExitCode is already set instead of forcing 0.
		/// </summary>
		private void OnClosed(object sender, EventArgs e)
		{
            AppLog.LogIN(Win_Elite_App.Resources.Resources.MSG_TranscendBackupUtilityClose);

            if (ni != null)
                ni.Dispose();


            System.Environment.Exit(System.Environment.ExitCode);
		}

		/// <summary>
		/// Handles each state the window can be in: hidden, minimized, or behind other windows.
		/// Activate brings it to the foreground and Focus gives it keyboard focus.
		/// </summary>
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

        #region click others

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckAppVersion.LaunchCurrentWeb();
        }

        private void SettingBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner lets CenterOwner place the dialog over this window. ShowDialog blocks
            // until the dialog is closed.
            ModernDialog settingWindow = new ModernDialog { Title = Win_Elite_App.Resources.Resources.LSettings, Content = new PreferenceContent(), SizeToContent = SizeToContent.WidthAndHeight };
            settingWindow.Owner = this;
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingWindow.ShowDialog();
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            ModernDialog aboutWindow = new ModernDialog { Title = Win_Elite_App.Resources.Resources.LAbout, Content = new About("", ""), SizeToContent = SizeToContent.WidthAndHeight };
            aboutWindow.Owner = this;
            aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            aboutWindow.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Runs once the window has loaded. It may hide the window if the user chose to start
        /// minimized, then starts any plan named on the command line.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            //start hidden when set to launch minimized
            if (common.getRegistryValue("MinimizeOnStartup").ToString() == "1")
            {
                this.Hide();
            }

            // A plan GUID passed on the command line is started once the window has loaded, so
            // that the Backup page can be shown.
            if (((App)Application.Current).ShortCutPlan != String.Empty)
            {
                ShortcutTriggeredPlan = ((App)Application.Current).ShortCutPlan;
                RegistryKey myReg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ShortcutTriggeredPlan);

                if (myReg != null)
                {
                    // This follows the minimize check above, so a window just hidden is shown
                    // again before the plan runs on the Backup page.
                    WindowShow();
                    TriggerShortCutPlan(ShortcutTriggeredPlan);
                }
                else
                {
                    System.Windows.MessageBox.Show(Win_Elite_App.Resources.Resources.MSG_CannotGetJobCorrectly, "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

    }
}
