/*
 * Keeps the main window's menu of feature links coloured to match the page the tab control shows,
 * and turns that control on or off. A change of selected source is queued to the dispatcher at
 * idle priority. There the page URI is compared with the known page paths to set each link's name
 * colour and tab colour, and a shared drive-list flag. The first time the device page is shown,
 * colouring waits on a one-second background worker, which also clears the shared busy flag. Every
 * layout pass reapplies captions when asked and sets the tab control's enabled state from the
 * shared busy and product flags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Windows.Navigation;
using System.Threading;
using System.ComponentModel;
using Win_Elite_App.Resources;
using Win_Elite_App.Utilities;

namespace Win_Elite_App.Content
{
    /// <summary>
    /// Interaction logic for LoremIpsumList.xaml
    /// </summary>
    public partial class LoremIpsumList : UserControl
    {
        /// <summary>
        /// Signature used to pass the selected source string through Dispatcher.BeginInvoke to
        /// UpdateBackUp_ProgressBarUI.
        /// </summary>
        public delegate void UpdateBackUp_ProgressBarUI_Delegate(string str);

        /// <summary>
        /// Page paths are matched with plain string equality against e.Source.ToString(), so each
        /// must equal that string exactly, including case and leading slash.
        /// </summary>
        private const string DeviceUrl = "/Pages/Device/DevicePg.xaml";
        private const string BackupUrl = "/Pages/Backup/BackupPg.xaml";
        private const string OTBUrl = "/Pages/OTB/OTBPg.xaml";
        private const string RestoreUrl = "/Pages/Restore/RestorePg.xaml";
        private const string SecurityUrl = "/Pages/Security/SecurityPg.xaml";
        private const string SyncUrl = "/Pages/Sync/SyncPg.xaml";
        private const string CloudUrl = "/Pages/Cloud/CloudPg.xaml";
        private const string DiskLockUrl = "/Pages/Disklock/DiskLockPg.xaml";
        private const string SettingsUrl = "/Pages/NewSettings/NewSettings.xaml";
        private const string ToolsUrl = "/Pages/NewTools/NewTools.xaml";
        private const string FileManagerUrl = "/Pages/FileManage.xaml";
        private const string RecoverUrl = "/Pages/Recover/Recover.xaml";
        /// <summary>
        /// Sleeps three seconds on a worker thread, then sets ModernTabControl.IsEnabled to true in
        /// its completed handler.
        /// </summary>
        private BackgroundWorker lockClonePageBW = new BackgroundWorker();
        /// <summary>
        /// Gives a one-second delay before the first device-page colouring, so that colouring is
        /// applied from the completed handler.
        /// </summary>
        private BackgroundWorker firstTimeToShowBW = new BackgroundWorker();
        /// <summary>
        /// firstTimeToShow routes the first device selection through firstTimeToShowBW. bFirstTime
        /// records that ListBox_LayoutUpdated has already applied the enabled colours once.
        /// </summary>
        private bool firstTimeToShow, bFirstTime;

        /// <summary>
        /// The menu on screen (the one in the main window), for the pages that switch or colour it.
        /// </summary>
        public static LoremIpsumList Current;

        /// <summary>
        /// Each construction replaces Current, so the last instance built is the one other pages
        /// reach. Both workers get their handlers once here; attaching them per run would make each
        /// handler fire several times.
        /// </summary>
        public LoremIpsumList()
        {
            Current = this;
            firstTimeToShow = true;
            InitializeComponent();

            lockClonePageBW.DoWork += new DoWorkEventHandler(lockClonePageBW_DoWork);
            lockClonePageBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(lockClonePageBW_RunWorkerCompleted);

            firstTimeToShowBW.DoWork += new DoWorkEventHandler(firstTimeToShowBW_DoWork);
            firstTimeToShowBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(firstTimeToShowBW_RunWorkerCompleted);
        }

        /// <summary>
        /// The recolouring is not done here but queued at ApplicationIdle priority, so it runs
        /// after pending input, layout and render work. The source is captured as a string first.
        /// </summary>
        private void ModernTabControl_SelectedSourceChanged_1(object sender, SourceEventArgs e)
        {
            string SelectSource = e.Source.ToString();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new UpdateBackUp_ProgressBarUI_Delegate(UpdateBackUp_ProgressBarUI), SelectSource);
        }
        /// <summary>
        /// For a matched page, its link gets name colour "Black" and tab colour "#ededed", and the
        /// others get name "#ededed" and an empty tab colour. For example, BackupUrl highlights
        /// BackupLink only. A URI that matches no constant changes only the drive-list flag.
        /// </summary>
        private void UpdateBackUp_ProgressBarUI(string selectSource)
        {
            // Set for every source before any recolouring: false only on the device and disk-lock
            // pages, true on all others, including unknown ones.
            if (selectSource == DeviceUrl || selectSource == DiskLockUrl) { global_var.needGetDriveListForDiskLockFail = false; }
            else { global_var.needGetDriveListForDiskLockFail = true; }

            if (selectSource == DeviceUrl)
            {
                try
                {
                    // The flag is cleared before RunWorkerAsync. A second device selection while
                    // the worker is still busy then takes the else branch, instead of calling
                    // RunWorkerAsync on a busy worker, which throws InvalidOperationException.
                    if (firstTimeToShow)
                    {
                        firstTimeToShow = false;
                        firstTimeToShowBW.RunWorkerAsync();
                    }
                    else
                    {
                        DeviceLink.DisplayNameColor = "Black";
                        BackupLink.DisplayNameColor = "#ededed";
                        OTBLink.DisplayNameColor = "#ededed";
                        RestoreLink.DisplayNameColor = "#ededed";
                        SecurityLink.DisplayNameColor = "#ededed";
                        CloudLink.DisplayNameColor = "#ededed";
                        DiskLockLink.DisplayNameColor = "#ededed";

                        DeviceLink.TabSelectColor = "#ededed";
                        BackupLink.TabSelectColor = "";
                        OTBLink.TabSelectColor = "";
                        RestoreLink.TabSelectColor = "";
                        SecurityLink.TabSelectColor = "";
                        CloudLink.TabSelectColor = "";
                        DiskLockLink.TabSelectColor = "";
                    }

                }
                catch
                {
                }
            }

            else if (selectSource == BackupUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "Black";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "#ededed";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == OTBUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "Black";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "#ededed";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == RestoreUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "Black";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "#ededed";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == SecurityUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "Black";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "#ededed";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == SyncUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == CloudUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "Black";
                DiskLockLink.DisplayNameColor = "#ededed";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "#ededed";
                DiskLockLink.TabSelectColor = "";
            }
            else if (selectSource == DiskLockUrl)
            {
                DeviceLink.DisplayNameColor = "#ededed";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "Black";

                DeviceLink.TabSelectColor = "";
                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                SecurityLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
                DiskLockLink.TabSelectColor = "#ededed";
            }
            else if (selectSource == SettingsUrl)
            {
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "Black";
                RestoreLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";

                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "#ededed";
                RestoreLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
            }
            else if (selectSource == ToolsUrl)
            {
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "Black";
                CloudLink.DisplayNameColor = "#ededed";

                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "#ededed";
                CloudLink.TabSelectColor = "";
            }
            else if (selectSource == FileManagerUrl)
            {
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";

                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "";
            }
            else if (selectSource == RecoverUrl)
            {
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "Black";

                BackupLink.TabSelectColor = "";
                OTBLink.TabSelectColor = "";
                RestoreLink.TabSelectColor = "";
                CloudLink.TabSelectColor = "#ededed";
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and only waits. Any control access belongs in the completed
        /// handler, which is raised on the UI thread when the worker is started from it.
        /// </summary>
        private void lockClonePageBW_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(3000);
        }

        private void lockClonePageBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ModernTabControl.IsEnabled = true;
        }

        /// <summary>
        /// Only waits. The completed handler does the colouring after the one-second delay.
        /// </summary>
        private void firstTimeToShowBW_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Colours the list from CheckProduct.bTranscendUSB: true gives the enabled colours, false
        /// dims the other links to "#8e8e93". It then clears isEliteToolBusy, which lets the next
        /// layout pass enable the tab control. If colouring throws, the exception is swallowed and
        /// the busy flag stays set.
        /// </summary>
        private void firstTimeToShowBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                setFunctionListColor(CheckProduct.bTranscendUSB);
                global_var.isEliteToolBusy = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// LayoutUpdated fires on every layout pass, so all work here is guarded by flags or is a
        /// cheap assignment.
        /// </summary>
        private void ListBox_LayoutUpdated(object sender, EventArgs e)
        {
            // One-shot request: whoever sets resx_update[0] gets the link captions reloaded from
            // Resources on the next pass, and the flag is cleared so they load once.
            if (global_var.resx_update[0])
            {
                global_var.resx_update[0] = false;
                DeviceLink.DisplayName = Win_Elite_App.Resources.Resources.LMyDevice;
                BackupLink.DisplayName = Win_Elite_App.Resources.Resources.LBackup;
                OTBLink.DisplayName = Win_Elite_App.Resources.Resources.OTB;
                RestoreLink.DisplayName = Win_Elite_App.Resources.Resources.LRestore;
                SecurityLink.DisplayName = Win_Elite_App.Resources.Resources.LSecurity;
                CloudLink.DisplayName = Win_Elite_App.Resources.Resources.LCloud;
                DiskLockLink.DisplayName = Win_Elite_App.Resources.Resources.LDiskLocked;
            }
            // Recomputed on every pass, so any IsEnabled value set elsewhere lasts only until the
            // next layout. The control is disabled while the tool is busy or bTranscendUSB is
            // false.
            if (global_var.isEliteToolBusy || !CheckProduct.bTranscendUSB)
            {
                ModernTabControl.IsEnabled = false;
            }
            else
            {
                ModernTabControl.IsEnabled = true;
                // Applies the enabled colours only the first time the control becomes enabled for
                // this instance. Later passes leave the colours to the selection handler.
                if (!bFirstTime)
                {
                    setFunctionListColor(true);
                    bFirstTime = true;
                }
            }
        }
        /// <summary>
        /// Finds the topmost frame ("_top") above this control and issues GoToPage with the backup
        /// path, using that frame as the command target.
        /// </summary>
        public void gobackup()
        {
            var ShellContainer =
            NavigationHelper.FindFrame("_top", this);
            NavigationCommands.GoToPage.Execute(BackupUrl, ShellContainer);
        }

        /// <summary>
        /// Applies the enabled colours before navigating, so the list looks active even before the
        /// selection handler runs.
        /// </summary>
        public void godevice()
        {
            enableFunctionList(true);
            var ShellContainer =
            NavigationHelper.FindFrame("_top", this);
            NavigationCommands.GoToPage.Execute(DeviceUrl, ShellContainer);
        }
        public void goDisklock()
        {
            var ShellContainer =
            NavigationHelper.FindFrame("_top", this);
            NavigationCommands.GoToPage.Execute(DiskLockUrl, ShellContainer);
        }

        public void goOTBbackup()
        {
            var ShellContainer =
            NavigationHelper.FindFrame("_top", this);
            NavigationCommands.GoToPage.Execute(OTBUrl, ShellContainer);
        }

        /// <summary>
        /// Both branches leave DeviceLink as the selected tab. The flag changes only the name
        /// colour of the other six links: "#ededed" when true, "#8e8e93" when false.
        /// </summary>
        private void setFunctionListColor(bool bEnable)
        {
            if (bEnable)
            {
                DeviceLink.DisplayNameColor = "Black";
                BackupLink.DisplayNameColor = "#ededed";
                OTBLink.DisplayNameColor = "#ededed";
                RestoreLink.DisplayNameColor = "#ededed";
                SecurityLink.DisplayNameColor = "#ededed";
                CloudLink.DisplayNameColor = "#ededed";
                DiskLockLink.DisplayNameColor = "#ededed";
            }
            else
            {
                DeviceLink.DisplayNameColor = "Black";
                BackupLink.DisplayNameColor = "#8e8e93";
                OTBLink.DisplayNameColor = "#8e8e93";
                RestoreLink.DisplayNameColor = "#8e8e93";
                SecurityLink.DisplayNameColor = "#8e8e93";
                CloudLink.DisplayNameColor = "#8e8e93";
                DiskLockLink.DisplayNameColor = "#8e8e93";
            }
            DeviceLink.TabSelectColor = "#ededed";
            BackupLink.TabSelectColor = "";
            OTBLink.TabSelectColor = "";
            RestoreLink.TabSelectColor = "";
            SecurityLink.TabSelectColor = "";
            CloudLink.TabSelectColor = "";
            DiskLockLink.TabSelectColor = "";
        }

        /// <summary>
        /// Changes colours only. Whether the tab control accepts input is still decided in
        /// ListBox_LayoutUpdated.
        /// </summary>
        public void enableFunctionList(bool bEnable)
        {
            setFunctionListColor(bEnable);
        }
    }
}
