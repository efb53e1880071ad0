/*
 * Implements the disk-lock page's device watching and email-code countdown. The constructor
 * creates two WMI watchers for Win32_DiskDrive creation and deletion, without calling Start on
 * them. Their handlers rescan drives only while the shared global busy flag is clear, and they
 * take a common lock so an insert and a remove never run together. A one-second DispatcherTimer
 * counts down a five-minute code window. When the window expires it clears the OTP and both
 * six-box code entries and re-enables resending. Before expiry, it checks link verification on
 * every third tick while a mail session holds a link.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ATALibrary;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// DiskLockPg.xaml 的互動邏輯
    /// </summary>
    public partial class DiskLockPg : UserControl
    {
        #region General
        private ATAapi api;
        private bool isLock;
        private bool isLockSet;
        private bool isPWExpired;
        private bool isNVMe;
        private int selectedDiskIndex;
        private MainWindow _mainWindow;
        private GoogleBinding googleWindow;
        private bool UseGoogleLock;
        private bool UseGoogleUnlock;
        private bool UseGoogleUnbind;
        private NVMe_api NVMe_api = new NVMe_api();
        private string BeforeStatus = "";
        private string NowStatus = "";
        private string ClickBtn = "";
        private string LockHintText = "";

        private MailSendResult mailSession;
        private bool pollBusy;
        /// <summary>
        /// Counts timer ticks since the last link-verification check; it goes back to 0 each time
        /// it reaches 3.
        /// </summary>
        private int pollTickCounter;

        #endregion
        #region AWS
        private DisklockAWS_API AWS_api = new DisklockAWS_API();
        private string AWSSN = "";
        private string AWSMail = "";
        private string AWSPassword = "";
        private string OTP = "";
        private int pollPageState = -1;
        #endregion

        private string validationCodeForgetPW = string.Empty;
        private string validationCode = string.Empty;
        private List<String> OTPDeviceList = new List<String> { "ESD310", "ESD380", "ESD300", "ESD265", "ESD360", "ESD410", "ESD320", "ESD330", "ESD420", "STOREJET" };
        private List<String[]> DiskList = new List<String[]>();
        private Dictionary<string, string> ASMFWDict = new Dictionary<string, string>();
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Shared by the insert and remove handlers, which WMI raises on its own threads, so that
        /// only one handler at a time tests and sets the busy flag.
        /// </summary>
        object scanusbdevice_locker = new object();

        #region ASMT
        OTB_Checker.USBDevListExp ASMTUSBDevList;
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        Dictionary<string, string> userProp = new Dictionary<string, string>();
        string ErrorMessage = string.Empty;
        string ESD_ModelNameShort = string.Empty;
        object ASMTUSB_locker = new object();

        byte[] NVMedriveInfo = new byte[4096];
        byte[] NVMeNSInfo = new byte[4096];
        byte[] NVMeSMARTInfo = new byte[512];

        #endregion

        private List<JsonData> returnJsonData;
        private JsonData selectedJsonData;

        private int nowPageState;

        private DispatcherTimer countDownTimer;
        private TimeSpan remainingCountDownTime;

        private int asm_selectedDiskIndex = 1;

        private bool isEnclosureDevice;

        private bool isSwitchingState = false;

        private int ErrorCode;
        private string unlockInfoSN;
        private bool unlockInfoHasGoogle;
        private bool unlockInfoHasOTP;
        private int unlockPageQueryVersion;
        private bool unlockPageLoading;
        private int driveListIndex;

        #region Threads
        private Thread t_setDiskPW;
        private Thread t_unlockDisk;
        #endregion

        #region ManagementEventWatcher
        public ManagementEventWatcher scanm_DiskInsert;
        public ManagementEventWatcher scanm_DiskRemove;
        #endregion

        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;

        public DiskLockPg()
        {
            InitializeComponent();
            // Lets bindings in the XAML resolve against this page's own members.
            DataContext = this;

            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            GA4tracker = new GoogleTracker_GA4();

            mainGrid.Visibility = Visibility.Collapsed;
            deviceRing.IsActive = true;

            WqlEventQuery insertQuery = new WqlEventQuery();
            insertQuery.EventClassName = "__InstanceCreationEvent";
            // WMI polls for the intrinsic creation event every 2 seconds, so a newly attached disk
            // can be reported up to about 2 seconds late.
            insertQuery.WithinInterval = new TimeSpan(0, 0, 2);
            // Matches any Win32_DiskDrive instance, not only USB ones, so attaching any disk
            // raises the event.
            insertQuery.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
            scanm_DiskInsert = new ManagementEventWatcher(insertQuery);
            scanm_DiskInsert.EventArrived += new EventArrivedEventHandler(USBInsertHandle);
            WqlEventQuery removeQuery = new WqlEventQuery();
            removeQuery.EventClassName = "__InstanceDeletionEvent";
            removeQuery.WithinInterval = new TimeSpan(0, 0, 2);
            removeQuery.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
            scanm_DiskRemove = new ManagementEventWatcher(removeQuery);
            scanm_DiskRemove.EventArrived += new EventArrivedEventHandler(USBRemoveHandle);

            // Only builds the timer here; it does not start counting until Start is called on it.
            initCountDownTimer();
        }
        #region countdown timer init and tick
        private void initCountDownTimer()
        {
            countDownTimer = new DispatcherTimer();
            countDownTimer.Interval = TimeSpan.FromSeconds(1);
            countDownTimer.Tick += Timer_Tick;
            // Timer_Tick takes one second off this per tick, so a full window expires after 300
            // ticks unless the value is reset before the timer runs again.
            remainingCountDownTime = TimeSpan.FromMinutes(5);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // For example, 00:01 becomes 00:00 here, the label shows " 00:00", and the expiry
            // branch below runs on this same tick.
            remainingCountDownTime = remainingCountDownTime.Subtract(TimeSpan.FromSeconds(1));
            UpdateCountDownUI();

            // The test uses <= so the window also ends if the value has gone below zero.
            if (remainingCountDownTime.TotalSeconds <= 0)
            {
                countDownTimer.Stop();
                OTP = "";
                StopLinkPolling();
                // Both the email-check boxes and the forgot-password boxes are cleared whichever
                // page is showing, so no partly typed code survives expiry.
                Validationcode1.Text = Validationcode2.Text = Validationcode3.Text = Validationcode4.Text = Validationcode5.Text = Validationcode6.Text = "";
                validationCode = "";
                Validationcode1.Focus();
                ResendBtn.IsEnabled = true;
                CountDownLabel.Visibility = Visibility.Hidden;

                Validationcode1_ForgetPW.Text = Validationcode2_ForgetPW.Text = Validationcode3_ForgetPW.Text = Validationcode4_ForgetPW.Text = Validationcode5_ForgetPW.Text = Validationcode6_ForgetPW.Text = "";
                Validationcode1_ForgetPW.Focus();
                validationCodeForgetPW = "";
                ResendBtn_ForgetPW.IsEnabled = true;
                CountDownLabel_ForgetPW.Visibility = Visibility.Hidden;
            }
            else
            {
                // Link checks run only while a mail session with a link exists. Starting from 0,
                // ticks 1 and 2 only count, tick 3 calls CheckLinkVerified and resets the counter,
                // so the check runs about every 3 seconds.
                if (mailSession != null && mailSession.HasLink)
                {
                    pollTickCounter++;
                    if (pollTickCounter >= 3)
                    {
                        pollTickCounter = 0;
                        CheckLinkVerified();
                    }
                }
            }
        }

        private void UpdateCountDownUI()
        {
            // Duration takes the absolute value, so a negative remainder is never shown with a
            // minus sign; 4 minutes 5 seconds formats as " 04:05".
            TimeSpan remainingTime = remainingCountDownTime.Duration();
            // Only the email-check and forgot-password-start states have a countdown label. In any
            // other state the time still decreases, but no label changes.
            if (nowPageState == (int)PageStateDef.STATE_OTB_AWS_EMAIL_CHECK)
            {
                CountDownLabel.Content = string.Format(" {0:D2}:{1:D2}", remainingTime.Minutes, remainingTime.Seconds);
            }
            else if (nowPageState == (int)PageStateDef.STATE_OTB_AWS_FORGETPW_START)
            {
                CountDownLabel_ForgetPW.Content = string.Format(" {0:D2}:{1:D2}", remainingTime.Minutes, remainingTime.Seconds);
            }
        }
        #endregion

        #region ManagementEventWatcher Event

        public void USBInsertHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusbdevice_locker)
            {
                // If another operation holds the busy flag, this event is dropped rather than
                // queued, so the drive list is not rescanned for this change.
                if (!global_var.isEliteToolBusy)
                {
                    global_var.isEliteToolBusy = true;
                    AppLog.LogCrash("\r\nInsert Event----------");

                    RescanDrive();

                    global_var.isEliteToolBusy = false;
                }
            }
        }

        /// <summary>
        /// Mirrors USBInsertHandle under the same lock and busy flag, so a removal triggers the
        /// same full RescanDrive rather than dropping one entry.
        /// </summary>
        public void USBRemoveHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusbdevice_locker)
            {
                if (!global_var.isEliteToolBusy)
                {
                    global_var.isEliteToolBusy = true;
                    AppLog.LogCrash("\r\nRemove Event----------");

                    RescanDrive();

                    global_var.isEliteToolBusy = false;
                }
            }
        }
        #endregion
    }
}
