/*
 * Runs a WPF window that signs into a Dropbox account, browses its folders and downloads the
 * chosen files and folders to a local directory. Credentials are kept in one section of
 * Setting.ini. The authorization code the user types is stored under Key. GetAccessToken exchanges
 * it for an access token stored encrypted under Token, and LogIn uses whichever of the two is
 * present to reach GetConnected. GetConnected keeps the client in Globaldbx and starts
 * ListRootFolder, which fills FileListView through the dispatcher; double-clicks and breadcrumb
 * buttons re-run that listing for other paths. StartDLBtn_Click hands the selection to Download,
 * which walks it item by item, recurses into folders through FolderDownload and shares its
 * counters and timer with UpdateUI and PlanFinish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.IO;

using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Threading;
using Dropbox.Api;
using Dropbox.Api.Files;
using System.Diagnostics;


namespace win_elite_csharp
{
    /// <summary>
    /// DropboxWindow.xaml 的互動邏輯
    /// </summary>
    public partial class DropboxWindow : Window
    {

        /// <summary>
        /// Number of selected items in the current Download run; it is the divisor of the progress
        /// percentage and the total shown in the counter text.
        /// </summary>
        private int d_AllDLCount;   //All download mount.

        /// <summary>
        /// Current download count described
        /// </summary>
        private int d_CurrentDLCount;   //Now download count.
        /// <summary>
        /// Fali download mount Error.
        /// </summary>
        private int i_ErrorCount;   // Fali count.
       

        /// <summary>
        /// Created anew by every StartTimer call and stopped in PlanFinish; each tick refreshes the
        /// elapsed-time text.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Measures time from the StartTimer call, so the shown time covers the whole download run.
        /// </summary>
        private Stopwatch stopWatch;
        /// <summary>
        /// Last hh:mm:ss string built from stopWatch, written into TimeElapsedTB on the UI thread.
        /// </summary>
        private string TimeElapsed;

        /// <summary>
        /// Passed to GetAuthorizeUri when the authorization page is opened and, with the secret
        /// below, to ProcessCodeFlowAsync when a code is exchanged.
        /// </summary>
        private string appKey = "YOUR_DROPBOX_APP_KEY";
        private string appSecrect = "YOUR_DROPBOX_APP_SECRET";
        /// <summary>
        /// Key names inside DBSection: Token holds the encrypted access token, Key the
        /// authorization code exactly as typed, and Email the encrypted account email.
        /// </summary>
        private string wordToken = "Token";
        private string wordKey = "Key";
        private string wordEmail = "Email";
        /// <summary>
        /// The settings file sits in the application's base directory and keeps the login across
        /// runs.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + @"\Setting.ini");
        public string DBSection = @"Dropbox Token";

        /// <summary>
        /// Copied from DestTB when a download starts; every local target path begins with it.
        /// </summary>
        private string s_DestPath = string.Empty;
        /// <summary>
        /// Set to true by ListRootFolder and CreateNewToken just before they close the window.
        /// </summary>
        public bool b_IsNetworkDisconnet = false;

        public string s_AccountMail = "";
        /// <summary>
        /// Null until GetConnected succeeds; listing, folder navigation and downloads all reuse
        /// this one client.
        /// </summary>
        private DropboxClient Globaldbx;

        /// <summary>
        /// Static, so every instance of the window shares it, and each constructor call replaces
        /// it.
        /// </summary>
        public static GoogleTracker Gtracker;


        /// <summary>
        /// Has to run on the UI thread, because a DispatcherTimer ticks on the dispatcher of the
        /// thread that created it; Download therefore queues this method through the dispatcher.
        /// </summary>
        public void StartTimer()
        {
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(dispatcherTimerTick_);
            

            // A 1 ms interval makes ticks come as fast as the dispatcher allows, while the text
            // only changes once per whole second.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            stopWatch = new Stopwatch();
            stopWatch.Start();
            timer.Start();
        }

        private void dispatcherTimerTick_(object sender, EventArgs e)
        {
            TimeElapsed = ConvertToTimeSpan(stopWatch.Elapsed.TotalSeconds);
            try
            {
                // The text assignment is queued on the window's dispatcher; exceptions thrown
                // inside the queued action are not caught by this try block.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    this.TimeElapsedTB.Text = TimeElapsed;

                }));

            }
            catch (Exception ex)
            {
                AppLog.LogEX("Dropbox DL Update Elapsed time Error", ex.ToString());
            }
        }


        /// <summary>
        /// Splits seconds into hours, minutes and seconds, each rounded down. For 3725.8 the hour
        /// is floor(1.03) = 1, the minute is floor(125.8 / 60) = 2 and the second is floor(5.8) =
        /// 5, which gives "01:02:05". Above 99 hours the hour field simply grows wider.
        /// </summary>
        public string ConvertToTimeSpan(double time)
        {
            double hour = Math.Floor(time / (double)(60 * 60));
            double min = Math.Floor((time % (double)(60 * 60)) / (double)(60));
            double sec = Math.Floor(time % (double)(60));
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:00}:{1:00}:{2:00}", hour, min, sec);
        }

        /// <summary>
        /// Only builds the UI and the tracker; no login starts here, so LogIn has to be invoked
        /// separately.
        /// </summary>
        public DropboxWindow()
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("YOUR_TRACKING_ID");


        }

        /// <summary>
        /// Clears all three stored values and the in-memory email, so the next LogIn finds neither
        /// a token nor a code and opens the authorization page again.
        /// </summary>
        public void ResetSettingIni()
        {
            RwIni.WriteValue(DBSection, wordToken, "");
            RwIni.WriteValue(DBSection, wordKey, "");
            RwIni.WriteValue(DBSection, wordEmail, "");
            s_AccountMail = "";
        }

        /// <summary>
        /// Plain wrapper over the same decryption that GetConnected applies to the stored token.
        /// </summary>
        public string DecryptString(string word)
        {
            return TextEncrypt.desDecryptBase64(word);
        }

        /// <summary>
        /// Returns the raw stored strings in the order token, key, email; token and email are still
        /// encrypted, and the key is the code as typed.
        /// </summary>
        public Tuple<string, string, string> ReturnSettingIni()
        {
            
            string Wtoken = RwIni.ReadValue(DBSection, wordToken);

            string Wkey = RwIni.ReadValue(DBSection, wordKey);

            string WEmail = RwIni.ReadValue(DBSection, wordEmail);
            return Tuple.Create(Wtoken, Wkey, WEmail);
        }



        /// <summary>
        /// Chooses a path from the stored values. With a token present it connects directly. With
        /// only a code it exchanges the code first and then connects. With neither it opens the
        /// browser authorization page and returns, and the user must paste the code so that
        /// ConfirmAuthBtn_Click stores it and calls LogIn again.
        /// </summary>
        public async Task LogIn()
        {
            AppLog.LogDebugInfo("LogIn");
            string userToken = RwIni.ReadValue(DBSection, wordToken);
            string userSecrect = RwIni.ReadValue(DBSection, wordKey);

            if (string.IsNullOrEmpty(userToken))
            {
                AppLog.LogDebugInfo("userToken NULL");
                if (string.IsNullOrEmpty(userSecrect))
                {
                    CreateNewToken();
                }
                else
                {
                    await GetAccessToken(userSecrect);

                    // The predicate never becomes true, so this just waits out the 1 ms timeout
                    // before the token is read back.
                    System.Threading.SpinWait.SpinUntil(() => { return false; }, 1);
                    // GetAccessToken writes the token to the ini file instead of returning it.
                    // After a failed exchange the value is still empty, so the connect step is
                    // skipped.
                    userToken = RwIni.ReadValue(DBSection, wordToken);
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        AppLog.LogDebugInfo("After GetAccessToken");
                        await GetConnected(userToken);

                    }
                }
            }
            else
            {
                AppLog.LogDebugInfo("userToken found");
                await GetConnected(userToken);
            }

        }

        /// <summary>
        /// Exchanges a typed authorization code for an access token. On any failure it shows an
        /// error, wipes all stored values and queues a close, so the next attempt starts from the
        /// authorization page.
        /// </summary>
        public async Task GetAccessToken(string userSecrect)
        {
     
            AppLog.LogDebugInfo("GetAccessToken");
            try
            {
                var response = await DropboxOAuth2Helper.ProcessCodeFlowAsync(userSecrect, appKey, appSecrect);
                AppLog.LogDebugInfo("AccessToken received");
                // Stored encrypted; GetConnected decrypts it before building the client.
                RwIni.WriteValue(DBSection, wordToken, TextEncrypt.desEncryptBase64(response.AccessToken));
            }
            catch(Exception exc)
            {
                MessageBox.Show((string)Application.Current.FindResource("MSGCodeIncorrect"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.LogDebugInfo(exc.ToString());
                ResetSettingIni();
                this.Dispatcher.BeginInvoke(new Action(()=>
                {
                    Close();
                    
                }));
            }
        }
      
        /// <summary>
        /// Expects the token as stored, that is, encrypted. The grids are switched before any
        /// network call, so the list view is already showing while the account is fetched.
        /// </summary>
        public async Task GetConnected(string userToken)
        {
            AppLog.LogDebugInfo("GetConnected");
            AuthGrid.Visibility = System.Windows.Visibility.Hidden;
            UIGrid.Visibility = System.Windows.Visibility.Visible;
            try
            {
                DropboxClientConfig config = new DropboxClientConfig();
                // The one-minute timeout belongs to this HttpClient and so applies to every
                // listing and download made through the client.
                config.HttpClient = new System.Net.Http.HttpClient();     // 与Dropbox的连接超时时间
                config.HttpClient.Timeout = TimeSpan.FromMinutes(1);
                
                userToken = TextEncrypt.desDecryptBase64(userToken);
                // The client stays open in Globaldbx and is passed to the listing started below
                // and to later downloads.
                var dbx = new DropboxClient(userToken, config);
                {
                    Globaldbx = dbx;
                    // The account request is the first call that uses the token; if the token is
                    // rejected, the catch below shows an error and closes the window, while the
                    // stored token stays in the ini file.
                    var full = await dbx.Users.GetCurrentAccountAsync();
                    AppLog.LogDebugInfo(full.Name.DisplayName);
                    AppLog.LogDebugInfo(full.Email);
                    s_AccountMail = full.Email;
                    // Stores the email encrypted, the same way as the token.
                    RwIni.WriteValue(DBSection, wordEmail, TextEncrypt.desEncryptBase64(full.Email));

                }
                // Started without awaiting; ListRootFolder handles its own errors and closes the
                // window itself.
                _ = ListRootFolder(Globaldbx, string.Empty);
            }
            catch (Exception exc)
            {
                MessageBox.Show((string)Application.Current.FindResource("LCloudError"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.LogEX("GetConnected", exc.ToString());
                this.Dispatcher.BeginInvoke(new Action(()=>
                {
                    Close();
                }));
            }
           
        }

        //Download List

        private Tuple<Uri, string, string,string> GetItemInfo(Metadata item,string directoryPath)
        {
            // Builds one row's data: icon, size text, remote path and modification time. The path
            // is the folder path plus "/" plus the name, so "a.txt" at the root (empty path)
            // becomes "/a.txt" and inside "/docs" becomes "/docs/a.txt". Later listing and
            // download calls use these paths unchanged.
            Uri uri_Img = null;
            string sFileSize = string.Empty;
            string sPath = directoryPath + "/" + item.Name;
            string sLastModifiedTime = string.Empty;
            if (item.IsFolder)
            {
                uri_Img = new Uri("Resource/Images/CloudFolder.png", UriKind.Relative);
                sFileSize = "--";
            }
            else
            {
                uri_Img = new Uri("Resource/Images/CloudFile.png", UriKind.Relative);
                // Size in bytes, shown as the raw number.
                sFileSize = item.AsFile.Size.ToString();

                FileMetadata File = (FileMetadata)item;
                 // The client-side modification time, formatted with the current culture's default
                 // date format.
                 sLastModifiedTime = File.ClientModified.ToString();
            }

            return Tuple.Create(uri_Img, sFileSize, sPath, sLastModifiedTime);
        }

        /// <summary>
        /// Queues one dispatcher action per entry, so the rows appear in entry order after this
        /// method has returned. Only the entries of the given result are added.
        /// </summary>
        private void setFileImage(string directoryPath, ListFolderResult list)
        {
            
            foreach (var item in list.Entries)
            {
                var result = GetItemInfo(item, directoryPath);
                AppLog.LogDebugInfo(item.Name);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The name is trimmed for display only; the path stored in the row keeps the
                    // untrimmed name.
                    FileListView.Items.Add(new DropFileItem { IsFolder = item.IsFolder, sFileName = item.Name.Trim(), uri_ImgUri = result.Item1, sSize = result.Item2, path = result.Item3,LastModifiedTime = result.Item4 });
                }));
            }
        }

        /// <summary>
        /// An empty path lists the account root. On success the busy indicator is cleared after the
        /// rows are queued. On any error the window is marked disconnected and closed.
        /// </summary>
        private async Task ListRootFolder(DropboxClient dbx, string path)
        {
            
            try
            {
                AppLog.LogDebugInfo(path);
                var list = await dbx.Files.ListFolderAsync(path);

                setFileImage(path, list);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingIndicator.IsBusy = false;

                }));
            }
            catch (Exception exc)
            {
                AppLog.LogEX("ListRootFolder", exc.ToString());
                MessageBox.Show((string)Application.Current.FindResource("LCloudError"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                b_IsNetworkDisconnet = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();

                }));
            }
        }

        /// <summary>
        /// Turns a shared link into a direct-download link by replacing "?dl=0" with "?dl=1" and
        /// opens it with the system's default handler. A URL without that text is opened unchanged.
        /// </summary>
        public void FolderDownloadProcess(Dropbox.Api.Sharing.SharedLinkMetadata response)
        {
            string sUrlt = response.Url.Replace("?dl=0", "?dl=1");
            AppLog.LogDebugInfo(sUrlt);
            System.Diagnostics.Process.Start(sUrlt);
        }

        /// <summary>
        /// Creates a shared link with default settings for the item's remote path and opens its
        /// download form.
        /// </summary>
        private async Task CreateSharedLink(DropboxClient dbx, DropFileItem Item)
        {
            var response = await dbx.Sharing.CreateSharedLinkWithSettingsAsync(Item.path);
            FolderDownloadProcess(response);
        }

        /// <summary>
        /// Mirrors a remote folder into the local directory named by file.FullName, creating that
        /// directory first. It works depth-first: each subfolder is finished completely before the
        /// next entry. Any exception propagates to Download's catch and ends the whole run.
        /// </summary>
        private async Task FolderDownload(DropboxClient dbx, FileInfo file, string item)
        {

            string path = file.FullName;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var list = await dbx.Files.ListFolderAsync(item);
            // The listing is paged; the cursor loop collects every page before anything is
            // downloaded.
            var entries = new List<Metadata>(list.Entries);
            while (list.HasMore)
            {
                list = await dbx.Files.ListFolderContinueAsync(list.Cursor);
                entries.AddRange(list.Entries);
            }
            foreach (var FolderItem in entries)
            {
                if (FolderItem.IsFolder)
                {
                    // The local child path is built from the local parent plus the name, while the
                    // remote side uses the entry's own PathDisplay.
                    string secondFolder = path + "\\" + FolderItem.Name;
                    FileInfo firstFolder = new FileInfo(secondFolder);
                    await FolderDownload(dbx, firstFolder, FolderItem.PathDisplay);

                }
                else if (FolderItem.IsFile)
                {
                    string target = string.Empty;
                    target = path + "\\" + FolderItem.Name;
                    using (var response = await dbx.Files.DownloadAsync(FolderItem.PathDisplay, null))  //Downfolder
                    {
                        // The whole file is buffered in memory and then written, replacing any
                        // existing file of the same name.
                        File.WriteAllBytes(target, await response.GetContentAsByteArrayAsync());
                    }
                }

            }
        }

        

        /// <summary>
        /// Processes the selection in list order. A folder counts as one item whatever it contains.
        /// Invalid target paths are counted as failures and skipped. Any exception stops the run,
        /// and PlanFinish shows the result in every case.
        /// </summary>
        private async Task Download(DropboxClient dbx, List<DropFileItem> downloadList)
        {
            Dispatcher.BeginInvoke(new Action(StartTimer));

            // StartDLBtn_Click refuses an empty selection, so the divisor used below is not zero
            // on that path.
            d_AllDLCount = Enumerable.Count(downloadList);
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            try
            {
                foreach (var item in downloadList)
                {
                    // Progress is reported before each item, so the first item shows 0 and the bar
                    // never reaches 100 here; with 4 items, the third shows 2 / 4 * 100 = 50.
                    UpdateUI(item.sFileName, d_CurrentDLCount / (double)d_AllDLCount * 100);

                    string target = string.Empty;

                    AppLog.LogDebugInfo(item.path);
                    var length = item.path.Length;
                    AppLog.LogDebugInfo(length.ToString());
                    // These index checks are only logged; the decision is made on the combined
                    // target path below.
                    var result = item.path.IndexOfAny(Path.GetInvalidPathChars());
                    AppLog.LogDebugInfo(result.ToString());

                    // The remote path starts with "/", so no separator is needed: destination
                    // "D:\Out" and path "/docs/a.txt" give "D:\Out\docs\a.txt".
                    target = s_DestPath + item.path.Replace(@"/", @"\").Trim();
                    AppLog.LogDebugInfo(target);
                    var resu = target.IndexOfAny(Path.GetInvalidPathChars());
                    AppLog.LogDebugInfo(resu.ToString());

                    if (target.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                        i_ErrorCount++;
                    else
                    {
                        if (item.IsFolder)
                        {
                            FileInfo file = new FileInfo(target);
                            await FolderDownload(dbx, file, item.path);
                        }
                        else
                        {
                            using (var response = await dbx.Files.DownloadAsync(item.path, null))
                            {
                                AppLog.LogDebugInfo(item.path);
                                string txt = target; // Path where the file will be written
                                // Creates any missing parent folders for files chosen inside a
                                // subfolder.
                                Directory.CreateDirectory(Path.GetDirectoryName(txt));
                                File.WriteAllBytes(txt, await response.GetContentAsByteArrayAsync());
                            }
                        }

                        // Counted only after a successful write or folder copy.
                        d_CurrentDLCount++;
                    }
                }
            }

            catch (Exception exc)
            {
                // Every item not completed counts as failed, and this replaces any earlier count:
                // with 5 items, 2 done and an exception on the third, the result is 3 failures.
                i_ErrorCount = d_AllDLCount - d_CurrentDLCount;
                AppLog.LogEX("DownloadDropbox Exception", exc.ToString());
            }
            PlanFinish();
        }

        /// <summary>
        /// Writes the string as UTF-8 to folder + "/" + file, overwriting any existing file, and
        /// prints the new revision to the console.
        /// </summary>
        private async Task Upload(DropboxClient dbx, string folder, string file, string content)
        {
            using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                var updated = await dbx.Files.UploadAsync(folder + "/" + file, WriteMode.Overwrite.Instance, body: mem);
                Console.WriteLine("Saved {0}/{1} rev {2}", folder, file, updated.Rev);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. The message box inside blocks this call until it is
        /// dismissed, so the log line after it only runs once the user closes the box.
        /// </summary>
        public void PlanFinish()
        {
            this.Dispatcher.Invoke((Action)(() =>
             {
                 timer.Stop();

                 PauseBtn.Visibility = Visibility.Hidden;
                 
                 DLCancelBtn.Visibility = Visibility.Hidden;
                 ExitBtn.Visibility = Visibility.Visible;
                 CopyProgress.SetPercent(100, true);
                 CopyStatusTB.Text = (string)Application.Current.FindResource("LCompleted"); //"Completed";
                 // With 3 done, 5 in total and 1 failed, this gives "3/5" plus the LFilecounter
                 // text, then ", 1" plus the LFailed text.
                 string sCounter = string.Format("{0}/{1}" + (string)Application.Current.FindResource("LFilecounter") + ", {2}" + (string)Application.Current.FindResource("LFailed"), d_CurrentDLCount, d_AllDLCount, i_ErrorCount);
                 FileProgressTB.Text = sCounter;
                 MessageBox.Show((string)Application.Current.FindResource("LDone"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                 
             }));

            AppLog.LogPN("Cloud:DropboxDownload", Application.Current.FindResource("LDone").ToString());

        }


        /// <summary>
        /// Downlaod UI Update
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="percent"></param>
        public void UpdateUI(string filename, double percent)
        {

            // A synchronous Invoke, so Download waits until the UI has shown the new state. A
            // percent of 100 or more only updates the file name.
            this.Dispatcher.Invoke((Action)(() =>
             {
                 CopyStatusTB.Text = filename;
                 if (percent < 100)
                 {
                     CopyProgress.SetPercent(percent, false);
                     CopyProgress.Refresh();
                     string sCounter = string.Format("{0}/{1}" + (string)Application.Current.FindResource("LFilecounter") + ", {2}" + (string)Application.Current.FindResource("LFailed"), d_CurrentDLCount, d_AllDLCount, i_ErrorCount);
                     FileProgressTB.Text = sCounter;
                 }
                
             }));    

        }

        /// <summary>
        /// Opens the service's authorization page in the browser. The user approves the app there
        /// and copies the displayed code into ConfirmAuthText. If the URI cannot be built or
        /// opened, the window closes at once.
        /// </summary>
        public void CreateNewToken()
        {
            try
            {
                var forceReapprove = false;
                // authorizeUri后面生成验证码 权限允许
                // client_id就是appKey
                var authorizeUri = DropboxOAuth2Helper.GetAuthorizeUri(appKey, forceReapprove);
                AppLog.LogDebugInfo(authorizeUri.ToString());
                System.Diagnostics.Process.Start(authorizeUri.ToString());
            }
            catch (Exception exc)
            {
                MessageBox.Show((string)Application.Current.FindResource("LCloudError"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.LogEX("CreateNewToken", exc.ToString());
                b_IsNetworkDisconnet = true;
                Close();
            }
            
           
        }

        #region Click Events
        /// <summary>
        /// Only fills DestTB; the path is read again when a download starts.
        /// </summary>
        private void DestSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false;
            dialog.IsFolderPicker = true;
            CommonFileDialogResult result = dialog.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                if (dialog.FileName != null)
                {
                    DestTB.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Clears token and code but leaves the stored email, unlike ResetSettingIni.
        /// </summary>
        private void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            RwIni.WriteValue(DBSection, wordToken, "");
            RwIni.WriteValue(DBSection, wordKey, "");
            Close();
        }

        /// <summary>
        /// Checks the selection first, then the destination. Download is started without awaiting,
        /// so the handler returns while the work continues on the UI thread between awaits.
        /// </summary>
        private void StartDLBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Dropbox);
            if (FileListView.SelectedItems.Count == 0)
            {
                MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseSelectFilesFolders"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (DestTB.Text == "" || DestTB.Text == null)
            {
                MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseSelectDestinationFolder"), "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {

                UIGrid.Visibility = Visibility.Hidden;
                DownloadGrid.Visibility = Visibility.Visible;
                CopyStatusTB.Text = (string)Application.Current.FindResource("MSG_PleaseWaitForFileCalculationFinish");// "Please wait for file calculation finish";
                FileProgressTB.Text = "";
                System.Collections.IList items = FileListView.SelectedItems;
                s_DestPath = DestTB.Text;
                AppLog.LogDebugInfo(s_DestPath);
                AppLog.LogDebugInfo(s_DestPath.IndexOfAny(Path.GetInvalidPathChars()).ToString());
                ShowDestTB.Text = DestTB.Text;

                List<DropFileItem> downloadList = new List<DropFileItem>();
                foreach (var item in items)
                {
                    DropFileItem Item = (DropFileItem)item;
                    downloadList.Add(Item);
                }
                Download(Globaldbx, downloadList);

            }

        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// The row is found through the DataContext of the element under the pointer. Clicks
        /// outside a row, or on a file, do nothing; a folder replaces the list and the breadcrumbs
        /// with its contents.
        /// </summary>
        private void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var clickedItem = ((FrameworkElement)e.OriginalSource).DataContext as DropFileItem;

            if (clickedItem != null)
            {
                if (clickedItem.IsFolder)
                {
                    FileListView.Items.Clear();
                    AddPathButtons(clickedItem.path);
                    AppLog.LogDebugInfo(clickedItem.path);
                    _ = ListRootFolder(Globaldbx, clickedItem.path);
                }
            }
        }

        /// <summary>
        /// Rebuilds the breadcrumb buttons after the first child of PathWrapPN. For "/docs/2020" it
        /// adds "docs&gt;" with path "/docs" at level 2 and "2020&gt;" with path "/docs/2020" at
        /// level 3. Clicking "docs&gt;" removes the children from index 2 onward, then lists
        /// "/docs".
        /// </summary>
        private void AddPathButtons(string Path)
        {
            try
            {
                string[] sParts = Path.Split('/');

                string itemPath = "";
                int subLevel = 1;
                RemoveSubButton(subLevel);
                foreach (var item in sParts)
                {
                    if (item == "")
                        continue;

                    Button btBreadcrumb = new Button();
                    btBreadcrumb.Content = item + ">";
                    itemPath = itemPath + "/" + item;
                    subLevel++;
                    btBreadcrumb.Style = Application.Current.FindResource("CloudPathBtn") as Style;
                    // Per-iteration copies, so each button's handler keeps its own level and path
                    // instead of the loop's final values.
                    int tempSubLevel = subLevel;
                    string tempAllPath = itemPath;
                    btBreadcrumb.Click += (Object s, RoutedEventArgs e) =>
                     {
                         RemoveSubButton(tempSubLevel);
                         FileListView.Items.Clear();
                        

                         AppLog.LogDebugInfo(tempAllPath);
                         _ = ListRootFolder(Globaldbx,tempAllPath);
                         SelectAllCheckbox.IsChecked = false;


                     };
                    PathWrapPN.Children.Add(btBreadcrumb);

                }
            }
            catch (Exception exc)
            {
                AppLog.LogEX("Dropbox_AddPathButtons", exc.ToString());
            }
        }


        /// <summary>
        /// Removes every child from index SubLevel to the end by removing at the same index
        /// repeatedly. With 4 children and SubLevel 2, the last index is 3, the loop runs for 2 and
        /// 3, and 2 children remain. An index past the end removes nothing, and index 0 is never
        /// removed.
        /// </summary>
        private void RemoveSubButton(int SubLevel)
        {
            try
            {
                int count = PathWrapPN.Children.OfType<Button>().Count();
                int iLength = count - 1;

                if (SubLevel > iLength)
                    return;

                for (int i = SubLevel; i <= iLength; i++)
                {
                    PathWrapPN.Children.RemoveAt(SubLevel);
                }
            }
            catch (Exception exc)
            {
                AppLog.LogEX("Dropbox_RemoveSub", exc.ToString());
            }

        }

        /// <summary>
        /// IsChecked is nullable; only true selects all, while false or null clears the selection.
        /// </summary>
        private void SelectAllCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var IsSelected = SelectAllCheckbox.IsChecked;
            if (IsSelected == true && IsSelected.HasValue)
            {
                FileListView.SelectAll();
            }
            else
            {
                FileListView.UnselectAll();
            }
        }

        //Header ! = all
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The header box is ticked when every row is selected; an empty list with nothing
            // selected also matches (0 == 0).
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }

            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
        }

        //All == header
        private void FileItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same rule as CheckBox_Click, applied when a row is released with the mouse.
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }

            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
        }

        #endregion

        #region Authorize Events

        /// <summary>
        /// The InputCode resource text acts as a placeholder: it is cleared when the box gains
        /// focus and put back when the box is left empty.
        /// </summary>
        private void ConfirmAuthGotKeyboardFocus(object sender, RoutedEventArgs e)
        {

            if (ConfirmAuthText.Text.CompareTo((string)Application.Current.FindResource("InputCode")) == 0)
            {
                ConfirmAuthText.Text = "";
            }
        }
        private void ConfirmAuthLostKeyboardFocus(object sender, RoutedEventArgs e)
        {

            if (ConfirmAuthText.Text.CompareTo("") == 0)
            {
                ConfirmAuthText.Text = (string)Application.Current.FindResource("InputCode");
            }
        }

        /// <summary>
        /// Enables confirmation only for text that is neither the placeholder nor empty. The button
        /// is checked for null because TextChanged can fire while the XAML is still loading, before
        /// that field is assigned.
        /// </summary>
        private void ConfirmAuthTextChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ConfirmAuthBtn != null)
                {
                    if (ConfirmAuthText.Text.CompareTo((string)Application.Current.FindResource("InputCode")) != 0 && ConfirmAuthText.Text.CompareTo("") != 0)
                    {
                        ConfirmAuthBtn.IsEnabled = true;
                    }
                    else
                    {
                        ConfirmAuthBtn.IsEnabled = false;
                    }
                }
            }
            catch (Exception exc)
            {
                AppLog.LogEX("ConfirmAuthTextChanged", exc.ToString());
            }


        }
        #endregion

        /// <summary>
        /// Returns to the root: removes all breadcrumbs after the first, clears the header box and
        /// the rows, and lists the root again.
        /// </summary>
        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            RemoveSubButton(1);
            SelectAllCheckbox.IsChecked = false;
            FileListView.Items.Clear();
            _ = ListRootFolder(Globaldbx, string.Empty);
            
        }

        /// <summary>
        /// Both handlers only swap which of PauseBtn and ResumeBtn is visible.
        /// </summary>
        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            PauseBtn.Visibility = Visibility.Hidden;
            ResumeBtn.Visibility = Visibility.Visible;
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns to the list view and zeros the bar; this handler does not touch the Download
        /// loop or its counters.
        /// </summary>
        private void DLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DownloadGrid.Visibility = Visibility.Hidden;
            UIGrid.Visibility = Visibility.Visible;
            ((ProgressBar)CopyProgress).SetPercent(0, true);
        }

        /// <summary>
        /// Restores the buttons PlanFinish hid, ready for another run.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            DownloadGrid.Visibility = Visibility.Hidden;
            UIGrid.Visibility = Visibility.Visible;
            ((ProgressBar)CopyProgress).SetPercent(0 , true);
            PauseBtn.Visibility = Visibility.Visible;
            DLCancelBtn.Visibility = Visibility.Visible;
            ExitBtn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clears all stored values, so the next open starts from the authorization page.
        /// </summary>
        private void LeaveNonAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            ResetSettingIni();
            Close();
        }

        /// <summary>
        /// Stores the code as typed, unencrypted, then calls LogIn, which finds no token and
        /// exchanges the code; failures are handled inside GetAccessToken and GetConnected.
        /// </summary>
        private void ConfirmAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            RwIni.WriteValue(DBSection, wordKey, ConfirmAuthText.Text);
            AppLog.LogDebugInfo("Authorization code entered");
            LogIn();
        }
    }
}
