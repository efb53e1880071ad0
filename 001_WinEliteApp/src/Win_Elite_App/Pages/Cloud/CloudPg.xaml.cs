/*
 * Holds the shared state and setup for a page that downloads files from Dropbox, Google Drive,
 * iCloud and OneDrive to a local drive. The constructor creates the analytics trackers, shows the
 * first page state and publishes the page through the static Instance. When the page loads, it
 * hooks the host window's Closing event to clear Instance, then fills each service's destination
 * box from the first device disk whose display name holds a colon. CheckLogon reads the stored
 * sign-in state for each service and switches the account text, photos and login/logout buttons to
 * match. StartTimer starts a stopwatch and a dispatcher timer whose ticks copy the elapsed time
 * into four elapsed-time labels, one per service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ModernUI = FirstFloor.ModernUI.Windows.Controls;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Microsoft.Graph;
using Microsoft.Win32;
using System.Windows.Forms;
using Win_Elite_App.Pages.Device;
using System.Windows.Threading;
using FileEXT = System.IO.File;
using File = Google.Apis.Drive.v2.Data.File;
using System.ComponentModel;


namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// Interaction logic for CloudPg.xaml
    /// </summary>
    public partial class CloudPg : System.Windows.Controls.UserControl
    {
        private UserCredential GoogleUserCredential;
        /// <summary>
        /// Set in the constructor and reset to null when the host window closes, so static callers
        /// must check for null after the window has closed.
        /// </summary>
        public static CloudPg Instance { get; private set; }
        private int d_AllDLCount = 0;
        private int d_CurrentDLCount = 0;
        private int i_ErrorCount = 0;
        private int i_NotDownloadCount = 0;
        /// <summary>
        /// Setting.ini sits in the application base directory; CheckLogon reads the Dropbox and
        /// Google Drive tokens, emails and photos and the iCloud name from it.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public string GoogleLogonPath = string.Empty;
        private Version Version_Current = assembly.GetName().Version;
        private string s_DestPath = string.Empty;
        private DispatcherTimer timer;
        /// <summary>
        /// Null until StartTimer runs; the tick handler reads it, which works because the timer
        /// that raises ticks is only created and started in StartTimer.
        /// </summary>
        private Stopwatch stopWatch = null;
        private string TimeElapsed = null;
        private bool bCloudLegalPath = true;
        private bool bCreateFolderFail = false;
        public List<GoogleDownlodItemSet> GoogleFileStructList = new List<GoogleDownlodItemSet>();
        public List<OneDriveWindow.OneDriveDownlodItemSet> OneDriveFileStructList = new List<OneDriveWindow.OneDriveDownlodItemSet>();  // OneDrive
        private Dictionary<string, string> parameters = new Dictionary<string, string>();
        private Thread t_CurrentDLThread = null;
        private Thread t_CurrentODThread = null;   // OneDrive
        private System.Threading.CancellationTokenSource source = new System.Threading.CancellationTokenSource();
        private string tempPathGoogle = string.Empty;
        private System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        private string tempPathIcloud = string.Empty;
        private string iCloudDownloadPath = "";
        /// <summary>
        /// Static, so every construction of CloudPg replaces the tracker used by all code that
        /// reads it.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;
        private string tempPathOneDrive = string.Empty;       // OneDrive
        /// <summary>
        /// Creates a new timer and stopwatch on each call. The stopwatch starts before the timer,
        /// so the first tick already reads a running stopwatch.
        /// </summary>
        public void StartTimer()
        {
            timer = new DispatcherTimer();
            // Add event.
            timer.Tick += new EventHandler(dispatcherTimerTick_);
            // Set time.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            // Start.
            timer.Start();
        }
        /// <summary>
        /// Converts the stopwatch's total seconds through TimeCalculate.ConvertToTimeSpan and
        /// writes the same text to all four services' labels, so whichever service page is showing
        /// displays the current elapsed time.
        /// </summary>
        private void dispatcherTimerTick_(object sender, EventArgs e)
        {
            TimeElapsed = TimeCalculate.ConvertToTimeSpan(stopWatch.Elapsed.TotalSeconds);
            try
            {
                // BeginInvoke only queues the label update. The try covers just the queuing call;
                // an exception thrown inside the queued delegate is raised on the dispatcher and
                // is not caught here.
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {

                    TimeElapsedTB.Text = TimeElapsed;
                    GoogleDriveTimeElapsedTB.Text = TimeElapsed;
                    iCloudDriveTimeElapsedTB.Text = TimeElapsed;
                    OneDriveTimeElapsedTB.Text = TimeElapsed;   // OneDrive
                }));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Dropbox DL Update Elapsed time Error", ex.ToString());
            }
        }
        /// <summary>
        /// InitializeComponent must run first because ShowPageState and the later handlers use the
        /// named XAML controls. Loading the drive list and hooking the window are deferred to
        /// Loaded because Window.GetWindow needs the control to already sit in a window.
        /// </summary>
        public CloudPg()
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            GA4tracker = new GoogleTracker_GA4();
            ShowPageState((int)PageState.FirstPage);
            Instance = this;
            this.Loaded += CloudPg_Loaded;
        }
        private void CloudPg_Loaded(object sender, RoutedEventArgs e)
        {
            // Writes a separator line and a page tag to the crash log, marking where this page's
            // entries begin.
            AppLog.LogCrash("===============================================================================\r\n[CloudPg]");
            // If the control is attached to the tree again, Loaded fires again and adds another
            // Closing handler; each extra call only sets Instance to null again.
            Window.GetWindow(this).Closing += window_Closing;
            LoadDriveList();

        }
        /// <summary>
        /// Each entry of global_var.DeviceDiskList is a string array whose element at index 2 is
        /// the display name. Only the first name containing a colon is used, and only destination
        /// boxes that are still empty are filled, so a destination the user already chose is kept.
        /// </summary>
        private void LoadDriveList()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (string[] str in global_var.DeviceDiskList)
            {
                string DeviceDisplayName = str[2];
                if (DeviceDisplayName.Contains(":"))
                {
                    if (DropboxDestTB.Text == "")
                    {
                        // Takes characters 2 and 3 of the display name. For a name whose
                        // characters at those positions are "E:", the box gets "E:\". A name
                        // shorter than four characters makes Substring throw.
                        DropboxDestTB.Text = DeviceDisplayName.Substring(2, 2) + "\\";
                        // The first character of the box text is the drive letter, for example
                        // "E", which DriveInfo accepts.
                        DriveInfo diskCheck2 = new DriveInfo(DropboxDestTB.Text.Substring(0, 1));
                        // When the drive is not ready, for example a removable drive with no
                        // media, the free-space read is skipped and the size label keeps its
                        // earlier text.
                        if (diskCheck2.IsReady)
                        {
                            // The same shared field is overwritten by all four blocks. Because all
                            // four read the same drive, it ends up holding that drive's free
                            // bytes.
                            lDiskCapacity = diskCheck2.AvailableFreeSpace;
                            string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                            DropboxSelectDestBtnText.Text = " (" + bytesReadable + ")";
                        }
                        // Hides the select-destination image button once a default destination has
                        // been filled in.
                        DropboxSelectDestImageButton.Visibility = Visibility.Hidden;
                    }

                    if (GoogleDriveDestTB.Text == "")
                    {
                        GoogleDriveDestTB.Text = DeviceDisplayName.Substring(2, 2) + "\\";
                        DriveInfo diskCheck2 = new DriveInfo(GoogleDriveDestTB.Text.Substring(0, 1));
                        if (diskCheck2.IsReady)
                        {
                            lDiskCapacity = diskCheck2.AvailableFreeSpace;
                            string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                            GoogleDriveSelectDestBtnText.Text = " (" + bytesReadable + ")";
                        }
                        GoogleDriveSelectDestImageButton.Visibility = Visibility.Hidden;
                    }

                    if (iCloudDestTB.Text == "")
                    {
                        iCloudDestTB.Text = DeviceDisplayName.Substring(2, 2) + "\\";
                        DriveInfo diskCheck2 = new DriveInfo(iCloudDestTB.Text.Substring(0, 1));
                        if (diskCheck2.IsReady)
                        {
                            lDiskCapacity = diskCheck2.AvailableFreeSpace;
                            string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                            iCloudSelectDestBtnText.Text = " (" + bytesReadable + ")";
                        }
                        iCloudSelectDestImageButton.Visibility = Visibility.Hidden;
                    }

                    if (OneDriveDestTB.Text == "")
                    {
                        OneDriveDestTB.Text = DeviceDisplayName.Substring(2, 2) + "\\";
                        DriveInfo diskCheck2 = new DriveInfo(OneDriveDestTB.Text.Substring(0, 1));
                        if (diskCheck2.IsReady)
                        {
                            lDiskCapacity = diskCheck2.AvailableFreeSpace;
                            string bytesReadable = SizeConverter.GetBytesReadable(lDiskCapacity);
                            OneDriveSelectDestBtnText.Text = " (" + bytesReadable + ")";
                        }
                        OneDriveSelectDestImageButton.Visibility = Visibility.Hidden;
                    }
                    // Stops after the first device whose name contains a colon, so later devices
                    // never supply a default destination.
                    break;
                }
            }
        }
        #region DropboxPage
        private DropboxWindow dropWindow;
        #endregion

        #region GoogleDrive
        GoogleDriveWindow googleWindow;
        #endregion

        #region iCloudDrive
        iCloudDriveWindow iCloudDriveWindow;
        #endregion
        #region OneDrive
        OneDriveWindow onedriveWindow;
        #endregion

        /// <summary>
        /// Clears the static Instance so that code reaching the page through it sees null after the
        /// window closes.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Instance = null;
        }

        /// <summary>
        /// Checks each of the four services on its own; a result for one service does not change
        /// the controls of another.
        /// </summary>
        public void CheckLogon()
        {
            string token = RwIni.ReadValue(global_var.DBSection, global_var.wordToken);
            string key = RwIni.ReadValue(global_var.DBSection, global_var.wordKey);

            // Dropbox
            if (!string.IsNullOrEmpty(token))
            {
                string email = string.Empty;
                string photo = string.Empty;
                email = RwIni.ReadValue(global_var.DBSection, global_var.wordEmail);
                photo = RwIni.ReadValue(global_var.DBSection, global_var.wordPhoto);
                if (!string.IsNullOrEmpty(email))
                {
                    DropboxAccount.Text = TextEncrypt.desDecryptBase64(email);
                    DropboxLogInBtn.Visibility = Visibility.Hidden;
                    DropboxLogoutBtn.Visibility = Visibility.Visible;

                    string sDropboxPhoto = TextEncrypt.desDecryptBase64(photo);

                    if (!string.IsNullOrEmpty(sDropboxPhoto))
                    {
                        // The decoded photo string is passed to the Uri constructor without a
                        // UriKind, so it has to be an absolute URI or the constructor throws.
                        DropboxAccountPhotoFirst.Source = new BitmapImage(new Uri(sDropboxPhoto));
                        DropboxAccountPhotoFirst.Visibility = Visibility.Visible;

                        DropboxAccountPhoto.Source = new BitmapImage(new Uri(sDropboxPhoto));
                        DropboxAccountPhoto.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // When no photo is stored, the bundled pack-relative images are used
                        // instead.
                        DropboxAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                        DropboxAccountPhotoFirst.Visibility = Visibility.Visible;

                        DropboxAccountPhoto.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_signin_account.png", UriKind.Relative));
                        DropboxAccountPhoto.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // With a token but no email, both buttons are hidden and the photo images keep
                    // whatever they showed before.
                    DropboxAccount.Text = "";
                    DropboxLogInBtn.Visibility = Visibility.Hidden;
                    DropboxLogoutBtn.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                DropboxAccount.Text = "";
                DropboxLogInBtn.Visibility = Visibility.Hidden;
                DropboxLogoutBtn.Visibility = Visibility.Hidden;
            }

            // Google Drive
            if (!string.IsNullOrEmpty(RwIni.ReadValue(global_var.GDSection, global_var.gdToken)))
            {
                string email = string.Empty;
                string photo = string.Empty;
                email = RwIni.ReadValue(global_var.GDSection, global_var.wordEmail);
                photo = RwIni.ReadValue(global_var.GDSection, global_var.wordPhoto);

                // Treats an empty stored email or the literal text NULL as no account.
                if (email != "" && email != "NULL")
                {
                    GoogleAccount.Text = TextEncrypt.desDecryptBase64(email);
                    GoogleDriveLogInBtn.Visibility = Visibility.Hidden;
                    GoogleDriveLogoutBtn.Visibility = Visibility.Visible;

                    string sGoogleDrivePhoto = TextEncrypt.desDecryptBase64(photo);

                    if (!string.IsNullOrEmpty(sGoogleDrivePhoto))
                    {
                        GoogleDriveAccountPhotoFirst.Source = new BitmapImage(new Uri(sGoogleDrivePhoto));
                        GoogleDriveAccountPhotoFirst.Visibility = Visibility.Visible;

                        GoogleDriveAccountPhoto.Source = new BitmapImage(new Uri(sGoogleDrivePhoto));
                        GoogleDriveAccountPhoto.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        GoogleDriveAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                        GoogleDriveAccountPhotoFirst.Visibility = Visibility.Visible;

                        GoogleDriveAccountPhoto.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_signin_account.png", UriKind.Relative));
                        GoogleDriveAccountPhoto.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    GoogleAccount.Text = "";
                    GoogleDriveLogInBtn.Visibility = Visibility.Hidden;
                    GoogleDriveLogoutBtn.Visibility = Visibility.Hidden;

                    // Unlike the Dropbox branch, this branch resets the first-page photo to the
                    // default image when there is no account.
                    GoogleDriveAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                    GoogleDriveAccountPhotoFirst.Visibility = Visibility.Visible;
                }
            }
            else
            {
                GoogleAccount.Text = "";
                GoogleDriveLogInBtn.Visibility = Visibility.Hidden;
                GoogleDriveLogoutBtn.Visibility = Visibility.Hidden;

                GoogleDriveAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                GoogleDriveAccountPhotoFirst.Visibility = Visibility.Visible;
            }

            // iCloud Drive
            string iCloudDriveName = RwIni.ReadValue(global_var.iCloudSection, global_var.iCloudName);
            // The iCloud name is read as stored and shown without decoding. Both photos always use
            // the bundled default images.
            if (!string.IsNullOrEmpty(iCloudDriveName))
            {
                iCloudAccount.Text = iCloudDriveName;
                iCloudDriveLogoutBtn.Visibility = Visibility.Visible;
                iCloudDriveLogInBtn.Visibility = Visibility.Hidden;

                iCloudAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                iCloudAccountPhotoFirst.Visibility = Visibility.Visible;

                iCloudAccountPhoto.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_signin_account.png", UriKind.Relative));
                iCloudAccountPhoto.Visibility = Visibility.Visible;
            }
            else
            {
                iCloudAccount.Text = "";

                iCloudDriveLogInBtn.Visibility = Visibility.Hidden;
                iCloudDriveLogoutBtn.Visibility = Visibility.Hidden;

                iCloudAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                iCloudAccountPhotoFirst.Visibility = Visibility.Visible;
            }

            string OneDriveName = string.Empty;
            // OneDrive state does not come from Setting.ini; AuthenticationHelper.CheckLogIn
            // returns whether a user is signed in and fills the name through the ref argument.
            bool bODLogIn = AuthenticationHelper.CheckLogIn(ref OneDriveName);
            if (bODLogIn)
            {
                OneDriveAccount.Text = OneDriveName;
                OneDriveLogInBtn.Visibility = Visibility.Hidden;
                OneDriveLogoutBtn.Visibility = Visibility.Visible;

                OneDriveAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
                OneDriveAccountPhotoFirst.Visibility = Visibility.Visible;

                OneDriveAccountPhoto.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_signin_account.png", UriKind.Relative));
                OneDriveAccountPhoto.Visibility = Visibility.Visible;
            }
            else
            {
                // When not signed in, the OneDrive photo images are left unchanged.
                OneDriveAccount.Text = "";
                OneDriveLogInBtn.Visibility = Visibility.Hidden;
                OneDriveLogoutBtn.Visibility = Visibility.Hidden;
            }
        }
        #region BackupDropbox
        long lDropboxCapacity = 0;
        long lGoogleDriveCapacity = 0;
        long liCloudDriveCapacity = 0;
        long lOneDriveCapacity = 0;
        /// <summary>
        /// Holds the free bytes of the default destination drive, as written by LoadDriveList.
        /// </summary>
        long lDiskCapacity = 0;
        long lDropboxCapacityDownloaded = 0;
        long lGoogleDriveCapacityDownloaded = 0;
        long liCloudDriveCapacityDownloaded = 0;
        long lOneDriveCapacityDownloaded = 0;
        DownloadEstimator DropboxDE = null;
        DownloadEstimator GoogleDriveDE = null;
        DownloadEstimator iCloudDriveDE = null;
        DownloadEstimator OneDriveDE = null;

        /// <summary>
        /// There is one BackgroundWorker per service, so each service keeps its own worker.
        /// </summary>
        System.ComponentModel.BackgroundWorker backgroundWorkeriCloudBackup;
        System.ComponentModel.BackgroundWorker backgroundWorkerGoogleDriveBackup;
        System.ComponentModel.BackgroundWorker backgroundWorkerDropboxBackup;
        System.ComponentModel.BackgroundWorker backgroundWorkerOneDriveBackup;    // OneDrive
        #endregion
        #region DropboxBackup

        #region backgroundWorkerBackup UI

        private List<Google.Apis.Drive.v2.Data.File> TempGFileList = null;
        private List<DropFileItem> TempDownloadList = null;
        private List<DriveItem> TempOFileList = null;                   // OneDrive
        private IList tempSelectedItemsDropbox;
        private bool bDropboxDownloadCancelled;
        private IList tempSelectedItemsGoogle;
        private bool bGoogleDriveDownloadCancelled;
        private IList tempSelectedItemsIcloud;
        private bool biCloudDriveDownloadCancelled;
        List<iCloudDownload> downloadFileList = null;
        List<iCloudDownload> downloadFailList = null;
        List<iCloudDownload> downloadRetryList = null;
        private IList tempSelectedItemsOneDrive;
        private bool bOneDriveDownloadCancelled;
        #endregion
        #endregion
    }
}
