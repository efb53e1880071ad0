/*
 * Lets a signed-in user browse Google Drive through the v2 API and copy chosen files and folders
 * into a local folder. The constructor starts CheckAuth on a worker thread, which gets an OAuth
 * credential, builds GDService and lists the root through GetFiles. Double-clicks and breadcrumb
 * buttons call GetFiles again for other folders. Starting a download copies the selection and runs
 * DownloadGoogleDrive on t_CurrentDLThread, which flattens folders into GoogleFileStructList,
 * streams each file to disk and passes failures to PlanFinish, which can start
 * DownloadGoogleDriveFail for them. Worker threads change controls only through Dispatcher and
 * share the download counters with UpdateUI and PlanFinish.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace win_elite_csharp
{
    /// <summary>
    /// GoogleDriveWindow.xaml 的互動邏輯
    /// </summary>
    public partial class GoogleDriveWindow : Window
    {
        /// <summary>
        /// Window that created this one; CheckAuth calls its WindowShow once sign-in succeeds.
        /// </summary>
        MainWindow mainWnd;

        /// <summary>
        /// Creates a fresh timer and stopwatch on every call, so each download run counts its
        /// elapsed time from zero. It must run on the UI thread, which is why the download methods
        /// queue it through Dispatcher.
        /// </summary>
        public void StartTimer()
        {
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(dispatcherTimerTick_);
            // A 1 ms interval makes the tick fire as often as the dispatcher allows; the shown
            // text still changes only once per second because ConvertToTimeSpan drops fractions.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1);  //設定固定工作區間。         
            stopWatch = new System.Diagnostics.Stopwatch();//初始化碼表
            stopWatch.Start();//開始當前迄時
            timer.Start();//開始工作
        }
        /// <summary>
        /// Runs on the UI thread, since DispatcherTimer raises Tick there; it formats the stopwatch
        /// reading and queues the text update.
        /// </summary>
        private void dispatcherTimerTick_(object sender, EventArgs e)
        {
            TimeElapsed = ConvertToTimeSpan(stopWatch.Elapsed.TotalSeconds);
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.TimeElapsedTB.Text = this.TimeElapsed;
                }));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Google Drive DL Update Elapsed time Error", ex.ToString());
            }
        }
        /// <summary>
        /// Splits seconds into truncated hours, minutes and seconds: 3725.8 gives 1 hour, 2 minutes
        /// (125.8 / 60) and 5 seconds, shown as 01:02:05. Hours do not wrap at 24, so 90000 seconds
        /// shows 25:00:00.
        /// </summary>
        public string ConvertToTimeSpan(double time)
        {
            var hour = (int)(time / 3600);
            var minute = (int)((time % 3600) / 60);
            var second = (int)(time % 60);

            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:00}:{1:00}:{2:00}", hour, minute, second);
        }

        /// <summary>
        /// Total and finished counts are doubles so that their ratio in the progress calculation is
        /// a fraction rather than integer division; i_ErrorCount counts failed files in the current
        /// run.
        /// </summary>
        double d_AllDLCount;
        double d_CurrentDLCount;
        int i_ErrorCount;

        /// <summary>
        /// Key names under DBSection in Setting.ini that LogoutBtn_Click overwrites with NULL.
        /// </summary>
        string wordToken = "Token";
        string wordKey = "Key";

        private System.Windows.Threading.DispatcherTimer timer;
        private System.Diagnostics.Stopwatch stopWatch;
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public string DBSection = "Google Drive Info";

        string s_CurrentDropboxPath = string.Empty;
        /// <summary>
        /// Destination folder fixed when a download starts; every computed target path must resolve
        /// inside it.
        /// </summary>
        string s_DestPath = string.Empty;
        public string s_AccountMail = "";
        /// <summary>
        /// Path of the token file written by the FileDataStore in CheckAuth. If it exists, the
        /// constructor shows the browse UI before sign-in finishes. LogoutBtn_Click deletes it.
        /// </summary>
        public string GoogleLogonPath = string.Empty;
        /// <summary>
        /// Flat list of files to download, each with its folder path relative to the destination,
        /// filled by GetAllGoogleDownloadGF. Entries are only ever appended, so the list must be
        /// cleared before each new run.
        /// </summary>
        public List<GoogleDownlodItemSet> GoogleFileStructList = new List<GoogleDownlodItemSet>();
        private string TimeElapsed;

        /// <summary>
        /// Null until CheckAuth succeeds; GetFiles and the download methods use it without
        /// checking.
        /// </summary>
        public DriveService GDService;
        /// <summary>
        /// Worker thread of the running download; the pause, resume and cancel buttons act on it.
        /// </summary>
        private Thread t_CurrentDLThread;
        /// <summary>
        /// Depth of the folder being shown, 0 at the root; it also selects the breadcrumb position
        /// that AddGoogleFoldeButtons and RemoveSubButton trim to.
        /// </summary>
        public int i_currentLevel;

        /// <summary>
        /// Static, so it is shared by all instances and replaced each time a window is constructed.
        /// </summary>
        public static GoogleTracker Gtracker;

        public GoogleDriveWindow(MainWindow _mainWindow)
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            mainWnd = _mainWindow;
            // Builds the same path FileDataStore uses for the stored token: the data-store folder
            // under roaming AppData, then the token type name and the user key passed to
            // AuthorizeAsync.
            GoogleLogonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Veldetia.Elite.Auth.GoogleDrive", "Google.Apis.Auth.OAuth2.Responses.TokenResponse") + "-" + Environment.UserName;
            if (System.IO.File.Exists(GoogleLogonPath) == true)
            {
                // Queued rather than done inline, so the grid switch runs once the constructor has
                // returned and the dispatcher is free.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AuthGrid.Visibility = Visibility.Collapsed;
                    UIGrid.Visibility = Visibility.Visible;
                }));
            }
            // Sign-in may open a browser and wait for the user, so it runs off the UI thread.
            Thread thr = new Thread(new ThreadStart(CheckAuth));
            thr.Start();
        }

        /// <summary>
        /// Blocks on AuthorizeAsync, which reuses a stored token when the data store has one and
        /// otherwise asks the user. It then reads the account e-mail and lists the root folder. Any
        /// failure, including a refused sign-in, is logged and shown as a cloud error; if the
        /// credential could not be obtained, GDService stays null.
        /// </summary>
        void CheckAuth()
        {
            try
            {
                // Full Drive access for listing and downloading, plus profile and e-mail scopes so
                // that the userinfo request below is allowed.
                string[] Scopes = {   Google.Apis.Drive.v2.DriveService.Scope.Drive,
                                      Google.Apis.Drive.v2.DriveService.Scope.DriveFile,
                                      Google.Apis.Oauth2.v2.Oauth2Service.Scope.UserinfoProfile,
                                      Google.Apis.Oauth2.v2.Oauth2Service.Scope.UserinfoEmail  };
                string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
                string ClientSecret = "YOUR_CLIENT_SECRET";

                // The Windows user name is the key the token is stored under, which is why
                // GoogleLogonPath ends with it.
                UserCredential credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                    new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                    Scopes,
                    Environment.UserName,
                    CancellationToken.None, new FileDataStore("Veldetia.Elite.Auth.GoogleDrive")).Result;

                GDService = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia",
                });
                // user information
                var service = new Oauth2Service(new BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia",
                });
                // Synchronous request made on this worker thread.
                var me = service.Userinfo.Get().Execute();
                s_AccountMail = me.Email;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWnd.WindowShow();
                    AuthGrid.Visibility = Visibility.Collapsed;
                    UIGrid.Visibility = Visibility.Visible;
                   
                }));
                // Still on the worker thread, so the first listing does not block the UI.
                GetFiles("Root");
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Google Drive Auth Error", ex.ToString());
                MessageBox.Show((string)Application.Current.FindResource("LCloudError"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }


       /// <summary>
       /// Called from the download thread at the end of a run. Dispatcher.Invoke blocks that thread
       /// until the dialogs close. Failed files and their destinations arrive as two lists in
       /// matching order. On Yes they go to a new DownloadGoogleDriveFail thread; on No, or when
       /// nothing failed, the run just reports done.
       /// </summary>
       public void PlanFinish(List<Google.Apis.Drive.v2.Data.File> backupFailList, List<string> backupDestination)
        {
            this.Dispatcher.Invoke(new Action(delegate
            {

                // Stops the elapsed-time display; a retry starts a new timer through StartTimer.
                timer.Stop();
                PauseBtn.Visibility = Visibility.Collapsed;
                DLCancelBtn.Visibility = Visibility.Collapsed;
                ExitBtn.Visibility = Visibility.Visible;
                // Forced to 100% because UpdateUI runs only before each file and never reports the
                // final step.
                CopyProgress.SetPercent(100, true);
                CopyStatusTB.Text = (string)Application.Current.FindResource("LCompleted");
                string s_counter = string.Format("{0}/{1}" + Application.Current.FindResource("LFilecounter") + ", {2}" + Application.Current.FindResource("LFailed"), d_CurrentDLCount, d_AllDLCount, i_ErrorCount);
                this.FileProgressTB.Text = s_counter;

                if (backupFailList.Count >0)
                {

                    MessageBoxResult result = MessageBox.Show((string)Application.Current.FindResource("LRetry"), "GarnoVia", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Clears GoogleFileStructList, which DownloadGoogleDriveFail rebuilds from
                        // the failed files. Without this, old entries would be downloaded again
                        // and their indexes would no longer match the destination list.
                        resetAllUI();
                        PauseBtn.Visibility = Visibility.Visible;
                        DLCancelBtn.Visibility = Visibility.Visible;
                        ExitBtn.Visibility = Visibility.Collapsed;
                        Thread thr = new Thread(() =>
                        {
                            DownloadGoogleDriveFail(backupFailList, backupDestination);
                        });
                        t_CurrentDLThread = thr;
                        thr.Start();
                        // This return leaves only the delegate; the log call after Invoke still
                        // runs in every branch.
                        return;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("LDone"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show((string)Application.Current.FindResource("LDone"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            ));
            // Logged after the dialogs close, including when a retry was started.
            AppLog.LogPN("Cloud:GoogleDriveDownload", Application.Current.FindResource("LDone").ToString());
        }


        /// <summary>
        /// Uses Invoke, which runs the delegate inline when already on the UI thread, as it is when
        /// called from PlanFinish.
        /// </summary>
        public void resetAllUI()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                //For reset UI aftering finish
                this.FileProgressTB.Text = "";
                this.GoogleFileStructList.Clear();
                this.CopyProgress.Value = 0;
            }
            ));
        }

        /// <summary>
        /// Invoke makes the download thread wait until the UI shows the new file, so the counters
        /// read here match the file being fetched. A percent of 100 or more changes only the status
        /// text; the download loops stay below 100 because they pass the share done before the
        /// current file.
        /// </summary>
        public void UpdateUI(string filename, double percent)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                CopyStatusTB.Text = filename;
                if (percent < 100)
                {
                    CopyProgress.SetPercent(percent, false);
                    CopyProgress.Refresh();
                    string s_counter = string.Format("{0}/{1}" + Application.Current.FindResource("LFilecounter") + ", {2}" + Application.Current.FindResource("LFailed"), d_CurrentDLCount, d_AllDLCount, i_ErrorCount);
                    this.FileProgressTB.Text = s_counter;
                }
            }
            ));
        }

        /// <summary>
        /// Lists the direct, non-trashed children of folder ID, following NextPageToken until every
        /// page is read, and adds one list entry per folder or downloadable file. It is called from
        /// the auth worker thread and from UI click handlers, so every control change is queued
        /// through Dispatcher. When called on the UI thread, the Execute calls block it until Drive
        /// answers.
        /// </summary>
        public void GetFiles(string ID)
        {

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                FileListView.Items.Clear();
                LoadingIndicator.IsBusy = true;
            }
            ));
            try
            {
                // https://developers.google.com/drive/v2/reference/files/list
                FilesResource.ListRequest listRequest = GDService.Files.List();
                listRequest.Q = $"'{ID}' in parents and trashed=false";
                // Page size per request; larger folders are read in further pages by the loop
                // below.
                listRequest.MaxResults = 1000; 
                FileList files = listRequest.Execute();

                List<Google.Apis.Drive.v2.Data.File> tempGFileList = files.Items.ToList().Where(x => x.Parents == null).ToList();


                // A null Items ends the loop before any entry is added.
                while (files.Items != null)
                {
                    foreach (var gf in files.Items)
                    {
                        Uri uri_Img = null;
                        if (gf.MimeType == "application/vnd.google-apps.folder")
                        {
                            uri_Img = new Uri("Resource/Images/CloudFolder.png", UriKind.Relative);
                        }
                        else
                        {
                            // Non-folder items without a download URL are left out, so the list
                            // offers only entries that can be fetched; the text "null" is treated
                            // the same as a missing value.
                            if (gf.DownloadUrl == "null" || gf.DownloadUrl == null)
                            {
                                //暫時省略檔
                                continue;
                            }
                            else
                            {
                                uri_Img = new Uri("Resource/Images/CloudFile.png", UriKind.Relative);
                            }
                        }

                        string DateStr = string.Empty;
                        if (gf.ModifiedDate != null)
                        {
                            DateTime wtTS = (DateTime)gf.ModifiedDate;
                            // Fixed pattern, independent of the current culture's date format.
                            DateStr = wtTS.ToString("yyyy-MM-dd HH:mm:ss");
                        }

                        string GFileSize = string.Empty;
                        if (gf.FileSize != null)
                        {
                            GFileSize = SizeConverter.GetBytesReadable((long)gf.FileSize);
                        }
                        else
                        {
                            // Placeholder when Drive reports no size.
                            GFileSize = "--";
                        }

                        // gf, uri_Img and the strings are fresh variables in each iteration, so
                        // the queued lambdas add the right values even though they run later.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            FileListView.Items.Add(new GoogleFileItem()
                            {
                                sFileName = gf.Title,
                                uri_ImgUri = uri_Img,
                                sSize = GFileSize,
                                sLastModified = DateStr,
                                GFile = gf
                            });
                        }));
                    }

                    if (files.NextPageToken == null)
                    {
                        break;
                    }
                    listRequest.PageToken = files.NextPageToken;
                    files = listRequest.Execute();
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingIndicator.IsBusy = false;
                }
                ));
            }
            catch (Exception ex)
            {
                // The busy indicator is cleared on failure too; otherwise it would keep spinning
                // behind the error box.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingIndicator.IsBusy = false;
                }
                ));

                MessageBox.Show((string)Application.Current.FindResource("LCloudError"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Hand);
                AppLog.LogEX("Google Drive Get Files", ex.ToString());
            }
        }


        /// <summary>
        /// Folder picker from the Windows API Code Pack; on cancel, DestTB keeps its previous
        /// value.
        /// </summary>
        private void DestSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog ofd = new CommonOpenFileDialog();
            ofd.Multiselect = false;
            ofd.IsFolderPicker = true;
            CommonFileDialogResult result = ofd.ShowDialog();

            if (result != CommonFileDialogResult.Ok)
                return;
            if (ofd.FileName != null)
                DestTB.Text = ofd.FileName;
        }

       

        /// <summary>
        /// Signs out by writing NULL to the stored Token and Key values and deleting the cached
        /// OAuth token file. The next window's CheckAuth then has to ask the user again before it
        /// can use Drive.
        /// </summary>
        private void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            RwIni.WriteValue(DBSection, wordToken, "NULL");
            RwIni.WriteValue(DBSection, wordKey, "NULL");
            if (System.IO.File.Exists(GoogleLogonPath))
            {
                System.IO.File.Delete(GoogleLogonPath);
            }
            this.Close();
        }

        /// <summary>
        /// Checks that something is selected and a destination is set, then switches to the
        /// download view. The selected Drive items are copied into a plain list on the UI thread
        /// because the worker thread must not read FileListView.
        /// </summary>
        private void StartDLBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive, null, null);

            if (FileListView.SelectedItems.Count == 0)
            {
                MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseSelectFilesFolders"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if ((DestTB.Text == "") || (DestTB.Text == null))
            {
                MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseSelectDestinationFolder"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            UIGrid.Visibility = Visibility.Collapsed;
            DownloadGrid.Visibility = Visibility.Visible;
            CopyStatusTB.Text = (string)Application.Current.FindResource("MSG_PleaseWaitForFileCalculationFinish");
            FileProgressTB.Text = "";
            IList selectedItems = FileListView.SelectedItems;
            GoogleFileStructList.Clear();
            // Captured here so the worker reads a string rather than the text box.
            s_DestPath = DestTB.Text;
            ShowDestTB.Text = DestTB.Text;

            List<Google.Apis.Drive.v2.Data.File> TempGFileList = new List<Google.Apis.Drive.v2.Data.File>();
            foreach (var item in selectedItems)
            {
                GoogleFileItem gitem = (GoogleFileItem)item;
                TempGFileList.Add(gitem.GFile);
            }
            Thread thr = new Thread(new ThreadStart(() =>
            {
                DownloadGoogleDrive(TempGFileList);
            }));
            t_CurrentDLThread = thr;
            thr.Start();
        }

        /// <summary>
        /// Retries the files that failed in a previous run. GFileDestionaiton[i] must be the target
        /// of the i-th file in GFileList. Every entry is a file, so GetAllGoogleDownloadGF appends
        /// them in the same order to the just-cleared GoogleFileStructList, and fileIndex walks
        /// both lists together. Stored paths are reused rather than rebuilt, and new failures go to
        /// PlanFinish, so retries can repeat until nothing fails or the user answers No.
        /// </summary>
        public void DownloadGoogleDriveFail(List<Google.Apis.Drive.v2.Data.File> GFileList, List<String> GFileDestionaiton)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                StartTimer();
            }));
            GetAllGoogleDownloadGF(GFileList, "");
            d_AllDLCount = GoogleFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            List<Google.Apis.Drive.v2.Data.File> backupFailList = new List<Google.Apis.Drive.v2.Data.File>();
            List<string> backupDestination = new List<string>();
            int fileIndex = 0;
            foreach (var Gset in GoogleFileStructList)
            {
                // Share done before this file: with 4 files, the third starts at 2 / 4 * 100 = 50.
                // d_AllDLCount is at least 1 whenever the loop body runs, so there is no division
                // by zero.
                UpdateUI(Gset.GFile.Title, (d_CurrentDLCount / d_AllDLCount) * 100);
                string s_destination = string.Empty;
                s_destination = GFileDestionaiton[fileIndex];
                try
                {
                    EnsurePathInsideFolder(s_DestPath, s_destination);

                    var fileInfo = new FileInfo(s_destination);
                    if (!Directory.Exists(fileInfo.DirectoryName))
                        Directory.CreateDirectory(fileInfo.DirectoryName);

                    // Result blocks and wraps a failed request in AggregateException, which the
                    // next catch handles. The local file is created only after the response stream
                    // opens, so a failed request leaves no empty file.
                    using (Stream sfile = (GDService.HttpClient.GetStreamAsync(Gset.GFile.DownloadUrl)).Result)
                    using (var fileStream = System.IO.File.Create(s_destination))
                    {
                        sfile.CopyTo(fileStream);
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (System.AggregateException e)
                {
                    AppLog.LogEX("HttpRequestException Exception", e.ToString() + "Gset.GFile.Title = " + Gset.GFile.Title);
                    i_ErrorCount++;
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(s_destination);
                }
                catch (Exception e)
                {
                    AppLog.LogEX("DownloadGoogleDrive Exception", Gset.GFile.Title + "  " + e.ToString());
                    i_ErrorCount++;
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(s_destination);
                }
                
                // Counted whether the file succeeded or failed, so progress reflects files
                // attempted.
                d_CurrentDLCount++;
                fileIndex++;
            }
            PlanFinish(backupFailList, backupDestination);
        }

        /// <summary>
        /// Main download for a new selection. It expands folders into GoogleFileStructList, then
        /// for each file builds a target under s_DestPath from the file's relative path and title.
        /// It checks that the target stays inside, creates missing folders and streams the body to
        /// disk. Failed files are collected with their destination for PlanFinish.
        /// </summary>
        public void DownloadGoogleDrive(List<Google.Apis.Drive.v2.Data.File> GFileList)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                StartTimer();
            }));
            GetAllGoogleDownloadGF(GFileList, "");
            d_AllDLCount = GoogleFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            List<Google.Apis.Drive.v2.Data.File> backupFailList = new List<Google.Apis.Drive.v2.Data.File>();
            List<string> backupDestination = new List<string>();
            foreach (var Gset in GoogleFileStructList)
            {
                UpdateUI(Gset.GFile.Title, (d_CurrentDLCount / d_AllDLCount) * 100);
                string s_destination = string.Empty;
                try
                {
                    string s_candidate;
                    // Files chosen directly have an empty path and land at the top of the
                    // destination. Nested paths begin with a separator, so D:\Out, \Photos and
                    // a.jpg join to D:\Out\\Photos\a.jpg, which GetFullPath normalises to
                    // D:\Out\Photos\a.jpg.
                    if (Gset.GFilePath.Equals(""))
                    {
                        s_candidate = s_DestPath + "\\" + Gset.GFile.Title;
                    }
                    else
                    {
                        s_candidate = s_DestPath + "\\" + Gset.GFilePath + "\\" + Gset.GFile.Title;
                    }
                    // Titles come from Drive and may contain .. or separators, so the joined path
                    // is checked before anything is written; s_destination stays empty if the
                    // check throws.
                    EnsurePathInsideFolder(s_DestPath, s_candidate);
                    s_destination = s_candidate;

                    var fileInfo = new FileInfo(s_destination);
                    if (!Directory.Exists(fileInfo.DirectoryName))
                        Directory.CreateDirectory(fileInfo.DirectoryName);

                    using (Stream sfile = (GDService.HttpClient.GetStreamAsync(Gset.GFile.DownloadUrl)).Result)
                    using (var fileStream = System.IO.File.Create(s_destination))
                    {
                        sfile.CopyTo(fileStream);
                    }
                }
                catch (ThreadAbortException){

                }
                catch (System.AggregateException e)
                {
                    AppLog.LogEX("HttpRequestException Exception", e.ToString() + "Gset.GFile.Title = " + Gset.GFile.Title);
                    i_ErrorCount++;
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(s_destination);
                }
                catch (Exception e)
                {
                    AppLog.LogEX("DownloadGoogleDrive Exception", Gset.GFile.Title + "  " + e.ToString());
                    i_ErrorCount++;
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(s_destination);
                }
                
                d_CurrentDLCount++;
            }
            PlanFinish(backupFailList, backupDestination);
        }

        /// <summary>
        /// Resolves both paths to absolute form and throws IOException unless the path starts with
        /// the base folder plus a separator, ignoring case. The added separator stops a sibling
        /// such as D:\Output from passing for base D:\Out. Resolving first catches .. segments:
        /// D:\Out\..\x.txt becomes D:\x.txt and is rejected. The base folder itself is also
        /// rejected.
        /// </summary>
        private static void EnsurePathInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The file path is outside the destination folder: " + path);
            }
        }

        /// <summary>
        /// Depth-first walk that appends every downloadable file under the given items to
        /// GoogleFileStructList, each with its folder path relative to the selection. Files in
        /// GFList are added directly with PATH. Each folder's children are listed page by page,
        /// filtered and passed to a recursive call with the folder title added to PATH, so entries
        /// appear in traversal order.
        /// </summary>
        public void GetAllGoogleDownloadGF(List<Google.Apis.Drive.v2.Data.File> GFList, string PATH)
        {
            foreach (var item in GFList)
            {
                //如果是folfer的話
                if (item.MimeType == "application/vnd.google-apps.folder" )
                {
                    // https://developers.google.com/drive/v2/reference/files/list
                    FilesResource.ListRequest listRequest = GDService.Files.List();
                    listRequest.Q = $"'{item.Id}' in parents and trashed=false";
                    List<Google.Apis.Drive.v2.Data.File> tempGFileList = new List<Google.Apis.Drive.v2.Data.File>();
                    FileList files = listRequest.Execute();
                    while (files.Items != null)
                    {
                        foreach (var gf in files.Items.ToList())
                        {
                            // Keeps folders for recursion and files that have a download URL;
                            // other items are dropped here and never downloaded.
                            if (gf.DownloadUrl != null || gf.MimeType == "application/vnd.google-apps.folder")
                            {
                                tempGFileList.Add(gf);
                            }                           
                        }

                        if (files.NextPageToken == null)
                        {
                            break;
                        }
                        listRequest.PageToken = files.NextPageToken;
                        files = listRequest.Execute();
                    }
                    // PATH grows by one separator and title per level: selecting folder A that
                    // holds B gives \A for A's files and \A\B for B's.
                    GetAllGoogleDownloadGF(tempGFileList, PATH + "\\" + item.Title);

                }
                //如果是檔案的話
                else if (item.DownloadUrl != null )
                {
                    GoogleFileStructList.Add(new GoogleDownlodItemSet() { GFile = item, GFilePath = PATH });
                }
            }
        }


        void Download()
        {
            MessageBox.Show("Downloaded");
        }
        void Error()
        {
            MessageBox.Show("Error");
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Finds the clicked item through the DataContext of the element that was hit; clicks that
        /// do not land on a GoogleFileItem are ignored. Opening a folder raises i_currentLevel and
        /// adds that folder's breadcrumb button at the new level.
        /// </summary>
        private void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //雙擊進入資料夾
            GoogleFileItem gitem = ((FrameworkElement)e.OriginalSource).DataContext as GoogleFileItem;
            if (gitem != null)
            {
                if (gitem.GFile.MimeType == "application/vnd.google-apps.folder")
                {
                    this.FileListView.Items.Clear();
                    GetFiles(gitem.GFile.Id);
                    i_currentLevel++;
                    AddGoogleFoldeButtons(gitem.GFile.Id, gitem.GFile.Title, i_currentLevel);
                }
            }
        }

        /// <summary>
        /// Drops any breadcrumb buttons deeper than Level before appending the new one, so going
        /// back to an ancestor and opening another folder shows only the new branch. The click
        /// handler captures ID and B_level; on click it trims the trail back to this button, lists
        /// that folder and resets the level and the select-all box.
        /// </summary>
        private void AddGoogleFoldeButtons(string ID, string FolderName, int Level)
        {
            int B_level = Level;
            RemoveSubButton(B_level);
            Button DropFolderNameBtn = new Button();
            DropFolderNameBtn.Content = FolderName + ">";
            DropFolderNameBtn.Style = Application.Current.FindResource("CloudPathBtn") as Style;
            DropFolderNameBtn.Click += (s, e) =>
            {
                RemoveSubButton(B_level);
                this.GetFiles(ID);
                i_currentLevel = B_level;
                this.SelectAllCheckbox.IsChecked = false;
            };
            this.PathWrapPN.Children.Add(DropFolderNameBtn);
        }

        /// <summary>
        /// Removes panel children from index SubLevel + 1 to the end, always at the same index
        /// because later children shift down. With 4 buttons and SubLevel 1, indexes 2 and 3 go and
        /// 2 remain; when SubLevel is at or past the last index, nothing happens. Removal indexes
        /// count all children while the end comes from Button children only, so the two agree while
        /// the panel holds only buttons.
        /// </summary>
        private void RemoveSubButton(int SubLevel)
        {
            int removeStart = SubLevel + 1;
            int MaxCount = PathWrapPN.Children.OfType<Button>().Count();
            int removeEnd = MaxCount - 1;
            if (removeStart > removeEnd)
            {
                return;
            }
            for (int i = removeStart; i <= removeEnd; i++)
            {
                PathWrapPN.Children.RemoveAt(removeStart);
            }
        }
        /// <summary>
        /// Copies the header checkbox state onto the list selection.
        /// </summary>
        private void SelectAllCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (SelectAllCheckbox.IsChecked == true)
            {
                FileListView.SelectAll();
            }
            else
            {
                FileListView.UnselectAll();
            }
        }

        /// <summary>
        /// Keeps the header checkbox in step with manual selection; an empty list counts as fully
        /// selected because 0 equals 0.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }
            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
        }
        /// <summary>
        /// Same check as CheckBox_Click, run after a mouse click on an item.
        /// </summary>
        private void FileItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }
            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
        }
        /// <summary>
        /// Keeps only the first panel child and lists the root again.
        /// </summary>
        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            RemoveSubButton(0);
            i_currentLevel = 0;
            SelectAllCheckbox.IsChecked = false;
            GetFiles("Root");
        }
        /// <summary>
        /// Suspends the download thread wherever it is, even in the middle of a file; the
        /// elapsed-time timer keeps running.
        /// </summary>
        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_CurrentDLThread != null && t_CurrentDLThread.IsAlive)
            {
                t_CurrentDLThread.Suspend();
            }
            this.PauseBtn.Visibility = Visibility.Collapsed;
            this.ResumeBtn.Visibility = Visibility.Visible;
        }
        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_CurrentDLThread != null && t_CurrentDLThread.IsAlive)
            {
                t_CurrentDLThread.Resume();
            }
            this.PauseBtn.Visibility = Visibility.Visible;
            this.ResumeBtn.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Returns to the browse view and stops the download thread. A suspended thread is resumed
        /// first so that Abort can take effect, and errors from either call are ignored. Files
        /// already written stay on disk.
        /// </summary>
        private void DLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadGrid.Visibility = Visibility.Collapsed;
            this.UIGrid.Visibility = Visibility.Visible;
            this.CopyProgress.SetPercent(0, true);
            if (t_CurrentDLThread != null && t_CurrentDLThread.IsAlive)
            {
                try
                {
                    if ((t_CurrentDLThread.ThreadState & System.Threading.ThreadState.Suspended) != 0)
                    {
                        t_CurrentDLThread.Resume();
                    }
                    t_CurrentDLThread.Abort();
                }
                catch { }
            }
        }
        /// <summary>
        /// Puts the download view's buttons back to their starting state, undoing the swap made by
        /// PlanFinish, ready for the next run.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadGrid.Visibility = Visibility.Collapsed;
            this.UIGrid.Visibility = Visibility.Visible;
            this.CopyProgress.SetPercent(0, true);
            this.PauseBtn.Visibility = Visibility.Visible;
            this.DLCancelBtn.Visibility = Visibility.Visible;
            this.ExitBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Leaving without signing in clears the account e-mail before closing.
        /// </summary>
        private void LeaveNonAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            s_AccountMail = "";
            this.Close();
        }
        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
