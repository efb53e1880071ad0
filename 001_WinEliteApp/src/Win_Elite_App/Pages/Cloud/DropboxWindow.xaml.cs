/*
 * Lets a user sign in to Dropbox inside an embedded WebView2, browse folders and pick files and
 * folders, then reports the total byte size of the selection as text. LogIn reads the token from
 * Setting.ini and either opens the authorize page or connects straight away.
 * Browser_NavigationStarting catches the OAuth redirect, checks the state value, stores the token
 * encrypted and calls GetConnected. GetConnected builds the shared DropboxClient, saves the
 * account email and photo, and lists the root. OKBtn_Click sums the selected sizes, walking
 * folders through GetFolderInfo, and closes with DialogResult true.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Users;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Win_Elite_App.Resources;
using Xceed.Wpf.Toolkit;
using static Win_Elite_App.global_var;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// DropboxWindow.xaml 的互動邏輯
    /// </summary>
    public partial class DropboxWindow : Window
    {
        // 儲存Tacker物件
        public static GoogleTracker Gtracker;
        /// <summary>
        /// Setting.ini in the application base directory. Under DBSection it holds the token, key,
        /// email and photo values that LogIn, ResetSettingIni and GetConnected read and write.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + @"\Setting.ini");
        /// <summary>
        /// FileListView is bound to this collection in the constructor. ListFolder clears it and
        /// refills it on the UI thread, folders first and then files.
        /// </summary>
        public ObservableCollection<DropFileItem> FileCollection { get; set; } = new ObservableCollection<DropFileItem>();
        /// <summary>
        /// Only OKBtn_Click sets this, as the readable total of the selection. It stays empty if
        /// the user cancels or the sum fails.
        /// </summary>
        public string DBCapacity { get; set; } = "";

        // 添加字段来保存AppKey以保证在整个窗口中使用同一个值
        private string appKey = "YOUR_DROPBOX_APP_KEY";
        
        // 添加字段来保存RedirectUrl
        private string redirectUrl = ConfigurationManager.AppSettings["DropboxRedirectUrl"];
        
        // 添加字段来保存state参数
        private string state = Guid.NewGuid().ToString("N");

        public string s_AccountPhoto { get; set; } = "";
        public string s_AccountMail { get; set; } = "";
        /// <summary>
        /// Set to true just before the window closes after a failure in CreateNewToken or
        /// ListFolder. Nothing in this window sets it back to false.
        /// </summary>
        public bool b_IsNetworkDisconnet { get; set; }
        /// <summary>
        /// Created in GetConnected. ListFolder and OKBtn_Click call through it, so they can only
        /// work after a connection has succeeded.
        /// </summary>
        public DropboxClient Globaldbx { get; set; }
        /// <summary>
        /// Shared running total in bytes. GetConnected stores the account allocation here, or 0 if
        /// the cast fails. OKBtn_Click resets it to 0 and adds file sizes, and recursive folder
        /// walks add to it through ProcessFolderInfoEntries.
        /// </summary>
        public double DropboxCapacity { get; set; }

        public DropboxWindow()
        {
            InitializeComponent();

            // 初始化Tacker
            Gtracker = new GoogleTracker("YOUR_GA_TRACKING_ID");

            FileListView.ItemsSource = FileCollection;

            // The handler is attached before WebView2 starts, so the OAuth redirect is caught even
            // on the first navigation.
            browser.NavigationStarting += Browser_NavigationStarting;
            
            // 初始化 WebView2 環境，使用獨立的 UserDataFolder 避免與系統 Edge clipboard 衝突
            _ = InitializeWebView2Async();
        }

        /// <summary>
        /// Called from the constructor without being awaited. Any failure is only logged, and
        /// CoreWebView2 stays unavailable until this finishes.
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            try
            {
                // 使用 LocalApplicationData 資料夾作為 WebView2 的獨立資料儲存位置
                // 這可確保 WebView2 完全獨立於系統 Edge 瀏覽器，避免 clipboard 操作衝突
                var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Gives the control its own profile folder named Dropbox under
                // LocalApplicationData, kept apart from other WebView2 users.
                var webView2UserDataFolder = System.IO.Path.Combine(localAppDataPath, "Galvonia", "Elite", "WebView2Data", "Dropbox");
                
                if (!System.IO.Directory.Exists(webView2UserDataFolder))
                {
                    System.IO.Directory.CreateDirectory(webView2UserDataFolder);
                }

                // 創建獨立的 WebView2 環境
                var env = await CoreWebView2Environment.CreateAsync(null, webView2UserDataFolder, null);
                // The custom environment only applies if this is the control's first
                // initialization, so it must run before anything else starts the control.
                await browser.EnsureCoreWebView2Async(env);
                
                // 清除之前的 Cookie，確保每次都從乾淨狀態開始
                browser.CoreWebView2.CookieManager.DeleteAllCookies();
            }
            catch (Exception ex)
            {
                // On failure the window stays open, and the sign-in page may never load.
                AppLog.LogEX("WebView2 Init", ex.ToString());
            }
        }

        /// <summary>
        /// Clearing both the token and the key makes the next LogIn take the CreateNewToken branch
        /// and show the sign-in page again.
        /// </summary>
        public void ResetSettingIni()
        {
            try
            {
                RwIni.WriteValue(DBSection, wordToken, "");
                RwIni.WriteValue(DBSection, wordKey, "");
                RwIni.WriteValue(DBSection, wordEmail, "");
                RwIni.WriteValue(DBSection, wordPhoto, "");
            }
            catch (Exception ex)
            {
                AppLog.LogEX("ResetSettingIni", ex.ToString());
            }
        }

        public async Task LogIn()
        {
            // The assembly version is sent as the label of the sign-in tracking event.
            Version verison = Assembly.GetExecutingAssembly().GetName().Version;
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Dropbox_SignedIn, verison.ToString(), null);

            string s_AccToken = RwIni.ReadValue(DBSection, wordToken);
            string s_AccKey = RwIni.ReadValue(DBSection, wordKey);

            // Three cases. If a token is stored, connect now. If there is no token and no key,
            // open the sign-in page and return; the connection then continues in
            // Browser_NavigationStarting. If only a key is stored, wait in GetAccessToken, read
            // the token again and connect only if one is now present.
            if (string.IsNullOrEmpty(s_AccToken))
            {
                if (string.IsNullOrEmpty(s_AccKey))
                {
                    CreateNewToken();
                }
                else
                {
                    await GetAccessToken();
                    // GetAccessToken writes nothing itself. This reread only sees a token that was
                    // already written to the ini by then.
                    s_AccToken = RwIni.ReadValue(DBSection, wordToken);
                    
                    if (!string.IsNullOrEmpty(s_AccToken))
                    {
                        await GetConnected(s_AccToken);
                    }
                }
            }
            else//有AccessToken => 連接Dropbox
            {
                await GetConnected(s_AccToken);
            }
        }

        public void CreateNewToken()
        {
            try
            {
                // response_type=token asks for the token straight in the redirect URL. The state
                // value is generated once per window and checked again in IsExpectedState.
                // force_reauthentication makes the user sign in again even if a session exists.
                string authorizationUrl = $"{ConfigurationManager.AppSettings["DropboxAuthorizeUrl"]}?client_id={appKey}&force_reauthentication=true&disable_signup=true&response_type=token&state={state}&redirect_uri={redirectUrl}";
                browser.Source = new Uri(authorizationUrl);
                browser.Visibility = Visibility.Visible;

                // The busy overlay is turned off so the user can use the sign-in page.
                if (BusyIndicator != null) BusyIndicator.IsBusy = false;
            }
            catch (Exception ex)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError);
                AppLog.LogEX("CreateNewToken", ex.ToString());
                // The flag is set before Close so it is already true when the window is gone.
                b_IsNetworkDisconnet = true;
                this.Close();
            }
        }

        //===================
        //=== WebView2 導航事件處理 ===
        //===================
        private async void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Runs on every navigation. Only the redirect target, or any URL that carries
            // access_token=, is cancelled and handled here.
            string url = e.Uri;
            
            // 檢查是否為 Dropbox OAuth 重定向
            if (url.StartsWith(redirectUrl) || url.Contains("access_token="))
            {
                // 取消導航，不允許顯示 token URL
                e.Cancel = true;
                
                // Hides the page that would show the token and shows the busy overlay while
                // connecting.
                browser.Visibility = Visibility.Hidden;
                if (BusyIndicator != null) BusyIndicator.IsBusy = true;

                // Null if the state does not match, no token is present or the URL cannot be
                // parsed. In that case the handler stops with the browser hidden and the busy
                // overlay still shown.
                string accessToken = ExtractAccessToken(url);
                
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // Stored encrypted. GetConnected gets the same encrypted form that LogIn reads
                    // from the ini, and decrypts it itself.
                    string encryptedToken = TextEncrypt.desEncryptBase64(accessToken);
                    RwIni.WriteValue(DBSection, wordToken, encryptedToken);
                    await GetConnected(encryptedToken);
                }
            }
        }

        //===================
        //=== 提取 Access Token ===
        //===================
        private string ExtractAccessToken(string url)
        {
            try
            {
                // A malformed URL throws here, and the catch below turns that into null.
                Uri uri = new Uri(url);
                string accessToken = null;

                // 嘗試從 fragment 提取（#access_token=xxx）
                if (!string.IsNullOrEmpty(uri.Fragment))
                {
                    // Example: the fragment "#access_token=abc&state=xyz" becomes {access_token:
                    // abc, state: xyz}. The token is only taken if the state matches.
                    var fragmentParams = ParseQueryString(uri.Fragment.TrimStart('#'));
                    if (fragmentParams.ContainsKey("access_token") && IsExpectedState(fragmentParams))
                    {
                        accessToken = fragmentParams["access_token"];
                    }
                }

                // 如果 fragment 中沒有，嘗試從 query 提取（?access_token=xxx）
                if (string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(uri.Query))
                {
                    // The query string is only tried when the fragment gave no accepted token.
                    var queryParams = ParseQueryString(uri.Query.TrimStart('?'));
                    if (queryParams.ContainsKey("access_token") && IsExpectedState(queryParams))
                    {
                        accessToken = queryParams["access_token"];
                    }
                }

                return accessToken;
            }
            catch (Exception ex)
            {
                AppLog.LogEX("ExtractAccessToken", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// True only if a state entry exists and, after URL-unescaping, equals this window's Guid
        /// in "N" form (32 hex digits) by ordinal comparison. A redirect meant for another window
        /// instance fails this check.
        /// </summary>
        private bool IsExpectedState(Dictionary<string, string> parameters)
        {
            return parameters.TryGetValue("state", out string returnedState)
                && string.Equals(Uri.UnescapeDataString(returnedState), state, StringComparison.Ordinal);
        }

        //===================
        //=== 解析查詢字串 ===
        //===================
        private Dictionary<string, string> ParseQueryString(string query)
        {
            var result = new Dictionary<string, string>();
            // A pair is kept only if it splits into exactly two parts. "a=b=c" and a bare "flag"
            // are dropped, a repeated key keeps its last value, and values are not unescaped. An
            // empty input gives an empty dictionary.
            var pairs = query.Split('&');
            
            foreach (var pair in pairs)
            {
                var keyValue = pair.Split('=');
                if (keyValue.Length == 2)
                {
                    result[keyValue[0]] = keyValue[1];
                }
            }
            
            return result;
        }

        /// <summary>
        /// 取得帳戶資訊列表
        /// </summary>
        /// <param name="userToken">Access Token</param>
        public async Task GetConnected(string userToken)
        {
            AppLog.LogDebugInfo("GetConnected");
            // Switches from the web view grid to the file list grid. Invoke makes this work from
            // any calling thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (UIGrid != null) UIGrid.Visibility = Visibility.Visible;
                if (WebviewGrid != null) WebviewGrid.Visibility = Visibility.Collapsed;
            }));

            try
            {
                // 建立 HttpClient 超時設定
                var requesthandler = new WebRequestHandler { ReadWriteTimeout = 120 * 1000 };
                // Each socket read or write may take up to 120 seconds, and a whole request up to
                // one hour instead of HttpClient's default of 100 seconds.
                var httpClient = new HttpClient(requesthandler) { Timeout = TimeSpan.FromHours(1) };
                // 把httpClient裡的timeout加長1hr
                var config = new DropboxClientConfig { HttpClient = httpClient };

                // ==========================================
                // [核心防呆區段] 處理 Token 解密與明碼混合相容
                // ==========================================
                string cleanToken = TextEncrypt.desDecryptBase64(userToken);
                
                // 如果解密失敗 (例如讀到上一版舊的純明碼 Token)，直接使用原始字串，確保不中斷
                if (string.IsNullOrEmpty(cleanToken))
                {
                    cleanToken = userToken;
                }

                // Replaces any earlier client. Later listings and size sums all use this instance.
                Globaldbx = new DropboxClient(cleanToken, config);

                FullAccount account = await Globaldbx.Users.GetCurrentAccountAsync();
                s_AccountPhoto = account.ProfilePhotoUrl;
                s_AccountMail = account.Email;

                RwIni.WriteValue(DBSection, wordEmail, TextEncrypt.desEncryptBase64(account.Email));
                // A missing photo URL is stored as an encrypted empty string.
                RwIni.WriteValue(DBSection, wordPhoto, TextEncrypt.desEncryptBase64(account.ProfilePhotoUrl ?? ""));

                // Allocation is read through dynamic, so the IsIndividual, AsTeam and Allocated
                // members are resolved at run time. If it is neither individual nor team,
                // DropboxCapacity keeps its previous value.
                dynamic space = (await Globaldbx.Users.GetSpaceUsageAsync()).Allocation;
                if (space.IsIndividual)
                {
                    try
                    {
                        // If the runtime binding or the conversion throws, the capacity becomes 0
                        // instead of stopping the connection.
                        DropboxCapacity = (long)space.AsIndividual.Allocated;
                    }
                    catch
                    {
                        DropboxCapacity = 0;
                    }
                }
                else if (space.IsTeam)
                {
                    try
                    {
                        DropboxCapacity = (long)space.AsTeam.Allocated;
                    }
                    catch
                    {
                        DropboxCapacity = 0;
                    }
                }

                // An empty path is the Dropbox root.
                await ListFolder("");
            }
            catch (Exception ex)
            {
                // ListFolder catches its own errors, so this catch handles the account and space
                // calls and the client setup. Unlike ListFolder, it does not set
                // b_IsNetworkDisconnet.
                AppLog.LogEX("GetConnected", ex.ToString());
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError);
                    this.Close();
                }));
            }
        }

        /// <summary>
        /// Works in three steps. Reset the UI and breadcrumbs, gather every page of entries into
        /// temporary lists, then publish them in one UI update. This keeps the bound collection
        /// from changing while pages are still loading.
        /// </summary>
        private async Task ListFolder(string path)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (LoadingIndicator != null) LoadingIndicator.IsBusy = true;
                    if (OKBtn != null) OKBtn.IsEnabled = false;
                    // The list is cleared before the request, so it stays empty while loading, and
                    // stays empty on failure.
                    FileCollection.Clear();
                    UpdatePathBreadcrumbs(path);
                }));

                var tempFolders = new List<DropFileItem>();
                var tempFiles = new List<DropFileItem>();

                ListFolderResult list = await Globaldbx.Files.ListFolderAsync(path);
                ProcessEntriesWithInfo(list.Entries, path, tempFolders, tempFiles);

                // The Dropbox API pages results, so the cursor is followed until HasMore is false.
                while (list.HasMore)
                {
                    list = await Globaldbx.Files.ListFolderContinueAsync(list.Cursor);
                    ProcessEntriesWithInfo(list.Entries, path, tempFolders, tempFiles);
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // All folders are added before any file. Within each group, entries keep the
                    // server's order.
                    foreach (var folder in tempFolders) FileCollection.Add(folder);
                    foreach (var file in tempFiles) FileCollection.Add(file);

                    if (LoadingIndicator != null) LoadingIndicator.IsBusy = false;
                    if (OKBtn != null) OKBtn.IsEnabled = true;
                }));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("ListRootFolder", ex.ToString());
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError);
                // A failed listing shows the error, sets the flag and closes the window, even when
                // the listing came from a breadcrumb or a double-click.
                b_IsNetworkDisconnet = true;
                this.Close();
            }
        }

        private void UpdatePathBreadcrumbs(string path)
        {
            // Child 0 stays in place and every later child is removed. Nothing more is added for
            // the root path.
            if (PathWrapPN == null) return;
            while (PathWrapPN.Children.Count > 1) PathWrapPN.Children.RemoveAt(1);
            if (string.IsNullOrEmpty(path)) return;

            // Example: "/A/B" adds "A >", which lists "/A", then "B >", which lists "/A/B".
            string[] folders = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder pathSoFar = new StringBuilder();

            foreach (var folder in folders)
            {
                pathSoFar.Append("/").Append(folder);
                string targetPath = pathSoFar.ToString();

                Button pathButton = new Button
                {
                    Content = folder + " >",
                    Height = 24
                };
                Style pathStyle = this.TryFindResource("CloudPathBtn") as Style;
                if (pathStyle != null) pathButton.Style = pathStyle;
                // targetPath is a new variable on each pass of the loop, so each button keeps its
                // own path.
                pathButton.Click += async (s, e) => await ListFolder(targetPath);
                PathWrapPN.Children.Add(pathButton);
            }
        }

        private void ProcessEntriesWithInfo(IEnumerable<Metadata> entries, string dirPath, List<DropFileItem> folders, List<DropFileItem> files)
        {
            // Entries that are neither file nor folder, such as deleted metadata, are skipped.
            foreach (var item in entries)
            {
                Tuple<Uri, string, string, string> iteminfo = GetItemInfo(item, dirPath); 
                DropFileItem tempDropFileItem = new DropFileItem()
                {
                    sFileName = item.Name,
                    path = item.PathDisplay, 
                    uri_ImgUri = iteminfo.Item1.ToString(),
                    IsSelected = false,
                    sModifiedTime = iteminfo.Item4
                };

                // Folders carry "--" for size and time. Only files get RawSize, which OKBtn_Click
                // adds up.
                if (item.IsFolder)
                {
                    tempDropFileItem.IsFolder = true;
                    tempDropFileItem.sSize = iteminfo.Item2;
                    tempDropFileItem.sModifiedTime = "--";
                    folders.Add(tempDropFileItem);
                }
                else if (item.IsFile)
                {
                    tempDropFileItem.IsFolder = false;
                    tempDropFileItem.RawSize = (long)item.AsFile.Size; 
                    
                    // Item2 holds the byte count as text. For example, 3072 gives "3 KB" and 500
                    // gives "0 KB", because F0 rounds to whole kilobytes.
                    if (double.TryParse(iteminfo.Item2, out double result))
                    {
                        tempDropFileItem.sSize = (result / 1024).ToString("F0") + " KB";
                    }
                    else
                    {
                        tempDropFileItem.sSize = iteminfo.Item2;
                    }
                    
                    // Keeps the raw ClientModified DateTime next to the formatted sModifiedTime
                    // text.
                    tempDropFileItem.LastModifiedTime = item.AsFile.ClientModified;
                    files.Add(tempDropFileItem);
                }
            }
        }

        /// <summary>
        /// Walks a folder depth-first, one request at a time, and ProcessFolderInfoEntries adds
        /// every file size to DropboxCapacity. Because of ConfigureAwait(false), the code after
        /// each await may run off the UI thread, which is why the error path goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private async Task GetFolderInfo(DropboxClient dbx, string path)
        {
            try
            {
                var list = await dbx.Files.ListFolderAsync(path).ConfigureAwait(false);
                await ProcessFolderInfoEntries(dbx, list.Entries);

                var listNow = list;
                while (listNow.HasMore)
                {
                    listNow = await dbx.Files.ListFolderContinueAsync(listNow.Cursor).ConfigureAwait(false);
                    await ProcessFolderInfoEntries(dbx, listNow.Entries);
                }
            }
            catch (Exception ex)
            {
                // Each level of the walk has its own catch. A failure in a subfolder is handled
                // there, and the parent keeps going.
                AppLog.LogEX("GetFolderInfo", ex.ToString());
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError);
                    this.Close();
                }));
            }
        }

        private async Task ProcessFolderInfoEntries(DropboxClient dbx, IEnumerable<Metadata> entries)
        {
            foreach (var item in entries)
            {
                if (item.IsFile)
                {
                    // Adds the unsigned file size into the double total.
                    this.DropboxCapacity += item.AsFile.Size;
                }
                else if (item.IsFolder)
                {
                    // Recurses into subfolders. A deep tree means one nested call per level.
                    await GetFolderInfo(dbx, item.PathDisplay).ConfigureAwait(false);
                }
            }
        }

        private async Task GetAccessToken()
        {
            // Waits about 100 ms and returns without storing anything.
            await Task.Delay(100); 
        }

        /// <summary>
        /// Returns (icon URI, size text, combined path, modified time text). Folders get "--" for
        /// size and time, and files get the raw byte count.
        /// </summary>
        private Tuple<Uri, string, string, string> GetItemInfo(Metadata item, string directoryPath)
        {
            Uri uri_img = null;
            string filesize = string.Empty;
            // Example: "" and "x" give "x", and "/A" and "x" give "/A\x", which becomes "/A/x".
            string pathstr = Path.Combine(directoryPath, item.Name).Replace("\\", "/");
            string moditimestr = string.Empty;

            if (item.IsFolder)
            {
                uri_img = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select folder.png", UriKind.Relative);
                filesize = "--";
                moditimestr = "--";
            }
            else
            {
                uri_img = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select file.png", UriKind.Relative);
                FileMetadata file = item.AsFile;
                filesize = file.Size.ToString();
                // The "/" in this custom format is the current culture's date separator.
                moditimestr = ((FileMetadata)item).ClientModified.ToString("yyyy/MM/dd HH:mm");
            }
            return Tuple.Create(uri_img, filesize, pathstr, moditimestr);
        }

        private void ConfirmAuthGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                // The box is only cleared if it still holds the "Enter code" prompt. After
                // clearing, the text is shown in black.
                if (tb.Text.Contains("Enter code"))
                {
                    tb.Text = "";
                    tb.Foreground = Brushes.Black;
                }
            }
        }

        private async void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            await ListFolder("");
        }

        private async void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Clicks on blank areas or on files give no folder item and are ignored.
            DropFileItem S_dropFileItem = ((FrameworkElement)e.OriginalSource).DataContext as DropFileItem;
            if (S_dropFileItem != null && S_dropFileItem.IsFolder == true)
            {
                await ListFolder(S_dropFileItem.path);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectAllCheckboxState();
        }

        private void UpdateSelectAllCheckboxState()
        {
            if (SelectAllCheckbox == null) return;
            // Checked only when every item is selected and the list is not empty.
            if (FileListView.SelectedItems.Count == FileListView.Items.Count && FileListView.Items.Count > 0)
            {
                SelectAllCheckbox.IsChecked = true;
            }
            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
        }

        private void SelectAllCheckbox_Click(object sender, RoutedEventArgs e)
        {
            // This sets IsSelected on every item. OKBtn_Click reads FileListView.SelectedItems
            // instead.
            bool isChecked = (sender as CheckBox).IsChecked.GetValueOrDefault();

            foreach (DropFileItem item in FileCollection)
            {
                item.IsSelected = isChecked;
            }

            // Refresh makes the list show the IsSelected values changed above.
            FileListView.Items.Refresh();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.SelectAll();
            SelectAllCheckbox.IsChecked = true;
        }

        private void UnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.UnselectAll();
            SelectAllCheckbox.IsChecked = false;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works when the window was shown with ShowDialog.
            this.DialogResult = false;
            this.Close();
        }

        private async void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LoadingIndicator != null) LoadingIndicator.IsBusy = true;
                if (OKBtn != null) OKBtn.IsEnabled = false;
                // Clears the account allocation stored by GetConnected, so the total counts only
                // the selection.
                DropboxCapacity = 0;

                List<DropFileItem> selectedItems = new List<DropFileItem>();
                // Copies the selection first, so the awaits below go through a fixed list.
                foreach (DropFileItem item in FileListView.SelectedItems)
                {
                    selectedItems.Add(item);
                }

                foreach (DropFileItem item in selectedItems)
                {
                    if (item.IsFolder == true)
                    {
                        await GetFolderInfo(Globaldbx, item.path);
                    }
                    else
                    {
                        DropboxCapacity += item.RawSize;
                    }
                }

                // The double total is cast to long and formatted as readable text.
                DBCapacity = SizeConverter.GetBytesReadable((long)DropboxCapacity);

                // The caller sees true only after every selected size has been summed.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure the controls are re-enabled, the window stays open and the partial
                // total is discarded.
                if (LoadingIndicator != null) LoadingIndicator.IsBusy = false;
                if (OKBtn != null) OKBtn.IsEnabled = true;
                AppLog.LogEX("OKBtn_Click", ex.ToString());
            }
        }

        private void FileItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike UpdateSelectAllCheckboxState, this does not check for an empty list, so an
            // empty list with nothing selected sets the box to checked.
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
        /// Keeps the window centered while it resizes. For example, growing from 400 to 500 high
        /// moves Top up by 50.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (sizeInfo.HeightChanged == true)
                this.Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;

            if (sizeInfo.WidthChanged == true)
                this.Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
        }

        private void FileListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectAllCheckboxState();
        }
    }
}
