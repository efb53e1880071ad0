/*
 * Runs a WPF window that signs a user in to iCloud through an embedded WebView2 browser, then
 * browses and sizes iCloud Drive folders through plain HTTP calls. A 300 ms timer polls the
 * browser's cookies; once a login cookie appears, the cookies are copied into an HttpClient, the
 * setup endpoint is queried for the drive and document service URLs, and IcloudDownloader is
 * initialised with that client. Folder navigation keeps two parallel stacks of folder IDs and
 * display names, which drive both the breadcrumb buttons and the folder reloads. Pressing OK sums
 * the selected items' sizes recursively and derives a relative path from the breadcrumbs before
 * hiding the window. The INI entry written after login decides on the next start whether the
 * stored browser profile is wiped.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Win_Elite_App.Pages.Cloud;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Microsoft.Web.WebView2.Core; // 載入這個以使用 Cookie 物件
using Google.Apis.Upload;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// iCloudDrive.xaml 的互動邏輯
    /// </summary>
    public partial class iCloudDriveWindow : Window
    {
        private MainWindow mainWnd;

        /// <summary>
        /// Static, so it is shared by every window instance, and it is replaced each time the
        /// constructor runs.
        /// </summary>
        public static GoogleTracker Gtracker;

       
        // 偵測是否需要要驗證，如果需要顯示驗證碼
        public bool verifyChallengeRequired;

        // 偵測是否進行雙重登入成功
        public bool hsaTrustedBrowser;

        // 偵測是哪一種類型的驗證方式
        public int verifyHsaVersion;

        // 傳遞進來的消息用於登入 Cookie 等信息
        public CookieContainer cookieContainer;

        //  Http客戶端
        public HttpClientHandler handler;

        //  客戶端
        public HttpClient client;

        // 目前文件夾目錄
        public int i_currentLevel;

        // Tirm下的iCloud文字
        public string sUsername = "";
        // 總容量
        public double iCloudCapacity;

        public string sPassword = "";

        // 單例這個 Window，讓其他地方可以呼叫
        public static iCloudDriveWindow Instance { get; private set; }

        // 取出 Cookie 內部的參數，紀錄 dsID
        public string s_AccountMail = "";
        public string UUID = "";
        public string dsID = "";
        public string driveURL = "";
        public string docURL = "";
        public string parameterURL = "";

        // 找出 iCloud 剩餘容量
        public string iCloudCapacityString = "";

        /// <summary>
        /// Settings file in the application's base directory; InitializeWebView reads the iCloud
        /// name entry from it, and UpdateUserInfo and ResetSettingIni write that entry.
        /// </summary>
        public static RWIni RwIni = new RWIni((AppDomain.CurrentDomain.BaseDirectory) + @"\Setting.ini");

        // --- iCloud API 相關欄位 ---
        private string currentDsid = "";
        /// <summary>
        /// Drive web service URL taken from the setup response; when it stays null or empty after
        /// login, no downloader is set up and no folder is loaded.
        /// </summary>
        private string driveBaseUrl;
        /// <summary>
        /// Document service URL used only to build the batch download request;
        /// GetDownloadUrlViaHttpClient returns null while it is empty.
        /// </summary>
        private string docBaseUrl;

        /// <summary>
        /// Both URLs come from the application's config file and are read once when the class is
        /// first used.
        /// </summary>
        private static readonly string iCloudHomeUrl = ConfigurationManager.AppSettings["iCloudHomeUrl"];
        private static readonly string ICloudSetupUrl = ConfigurationManager.AppSettings["iCloudSetupUrl"];

        // 登入檢查計時器
        private DispatcherTimer loginCheckTimer;

        // 標記為全域變數，用來記錄目前是否為「信任瀏覽器」
        private bool isTrustBrowser = false;

        /// <summary>
        /// Created only after login succeeds, and the same instance is handed to IcloudDownloader,
        /// so folder listings and download-URL requests share its cookies and headers.
        /// </summary>
        private System.Net.Http.HttpClient driveClient; // 用於 API 操作的 HttpClient

        // 導航堆疊 (名稱堆疊是為了麵包屑顯示)
        private Stack<string> folderIdStack = new Stack<string>();
        /// <summary>
        /// Kept at the same depth as folderIdStack: every push, pop and clear in this class touches
        /// both stacks, so the same position in each describes one folder.
        /// </summary>
        private Stack<string> folderNameStack = new Stack<string>();

        public iCloudDriveWindow()
        {
            InitializeComponent();

            // The WebView2 environment needs async setup, so it is started from Loaded rather than
            // from the constructor.
            this.Loaded += iCloudDriveWindow_Loaded;

            // 為了讓 Window 自動填充欄位
            EventManager.RegisterClassHandler(typeof(TextBox), GotKeyboardFocusEvent, new RoutedEventHandler(SelectAllText));
            // RegisterClassHandler applies to the TextBox class as a whole, so focus or
            // double-click selects all text in every TextBox in the application, not only those in
            // this window.
            EventManager.RegisterClassHandler(typeof(TextBox), Control.MouseDoubleClickEvent, new RoutedEventHandler(SelectAllText));

            WebBrowserHelper.FixBrowserVersion();

            // Instance always points to the most recently constructed window.
            Instance = this;
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
        }

        /// <summary>
        /// async void because it is an event handler; an exception thrown by InitializeWebView is
        /// not caught here.
        /// </summary>
        private async void iCloudDriveWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 初始化 WebView2 環境
            await InitializeWebView();
        }

        // 偷看瀏覽器在幹嘛的方法
        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Logs one outgoing browser request with its method, headers and body text; any
            // failure is only written to the console.
            try
            {
                var request = e.Request;
                string url = request.Uri;
                string method = request.Method;
                string headersStr = "";
                StringBuilder headerBuilder = new StringBuilder();

                foreach (var header in request.Headers)
                {
                    headerBuilder.AppendLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }
                headersStr = headerBuilder.ToString();

                string bodyContent = "";
                // Requests without a body, such as most GETs, have null Content and log an empty
                // body.
                if (request.Content != null)
                {
                    using (var memStream = new MemoryStream())
                    {
                        request.Content.CopyTo(memStream);
                        // The stream position has to go back to 0 after CopyTo, otherwise the
                        // reader starts at the end and reads nothing.
                        memStream.Position = 0;
                        using (var sr = new StreamReader(memStream))
                        {
                            bodyContent = sr.ReadToEnd();
                        }
                    }
                }

                // ✅ 在 Console 輸出
                Console.WriteLine("==============================================");
                Console.WriteLine($"[偷看瀏覽器請求] URL: {url}");
                Console.WriteLine($"[Method]: {method}");
                Console.WriteLine($"[Headers]:\n{headersStr}");
                Console.WriteLine($"[BODY (正確格式)]: {bodyContent}");
                Console.WriteLine("==============================================");
            }
            catch (Exception ex)
            {
                Console.WriteLine("監聽錯誤: " + ex.Message);
            }
        }

        // 🔥 核心邏輯：攔截下載連結
        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Only logs the target URL. The event is neither cancelled nor changed, so WebView2
            // carries on with its own download handling.
            try
            {
                // 1. 抓到那個連結網網絡請求 (Sent)
                // e.DownloadOperation.Uri 代表即將下載的目標網址
                string realDownloadUrl = e.DownloadOperation.Uri;

                // 2. 輸出到命令行 (Command Line / Visual Studio Output)
                Console.WriteLine($"[抓到下載連結]: {realDownloadUrl}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"處理下載事件時發生錯誤: {ex.Message}");
            }
        }

        // 模擬登入
        private async Task InitializeWebView()
        {
            // The profile sits under LocalApplicationData, so WebView2 cookies and storage persist
            // between runs unless they are cleared below.
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string userDataFolder = System.IO.Path.Combine(baseFolder, "ExampleVendor", "Elite", "WebView2Data", "iCloud");

            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            // A null browser folder makes WebView2 use the installed runtime;
            // EnsureCoreWebView2Async must finish before CoreWebView2 can be used below.
            var webViewEnvironment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await LoginWebView.EnsureCoreWebView2Async(webViewEnvironment);

            // 確保 Source 一開始就是正確的角色
            LoginWebView.Source = new Uri(iCloudHomeUrl);

            // ============================================================
            // 啟用網路監聽攔截器
            // "*" 代表攔截所有網址，All 代表所有類型的網路請求
            LoginWebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // ============================================================


            
            String readini = RwIni.ReadValue(global_var.iCloudSection, global_var.iCloudName);

            // An empty or missing stored name means the last session was not a trusted-browser
            // login, or was reset, so the persisted profile is wiped and the user must sign in
            // again.
            if (string.IsNullOrEmpty(readini))
            {
                // 2. 清除所有快取、Cookies、儲存空間 (Profile 級別)
                // 這會清除 WebView2 在硬碟上的所有儲存，而不只是記憶體中的暫存
                await LoginWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();

                // 強制檢查：雖然 InitializeAsync 會自動讀取 Source，
                // 但為了保險起見，我們確保它指向登入頁面，絕對不能是空的或者 .aspx
                if (!LoginWebView.Source.ToString().Contains("setup.icloud.com"))
                {
                    LoginWebView.Source = new Uri(iCloudHomeUrl);
                }
            }
            // 監聽下載事件
            LoginWebView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;

            // 啟動輪詢計時器
            loginCheckTimer = new DispatcherTimer();
            // The timer is created only after the profile may have been cleared, so the first tick
            // cannot see cookies that are about to be deleted.
            loginCheckTimer.Interval = TimeSpan.FromMilliseconds(300);
            loginCheckTimer.Tick += LoginCheckTimer_Tick;
            loginCheckTimer.Start();
        }

        // 定時檢查 WebView 狀態
        private async void LoginCheckTimer_Tick(object sender, EventArgs e)
        {
            // Each tick reads all cookies for the home URL. It refreshes the trust flag every time
            // and starts the post-login flow once a login cookie is present.
            try
            {
                // Skips the tick while the WebView is missing or still on the Apple ID sign-in
                // domain, where the login is not yet complete.
                if (!IsWebViewReadyForCheck()) return;

                // 檢查 iCloud Cookies
                var cookies = await LoginWebView.CoreWebView2.CookieManager.GetCookiesAsync(iCloudHomeUrl);
                var cookieStatus = AnalyzeCookieStatus(cookies);

                // Updated before the login check, so at the moment of login isTrustBrowser
                // reflects that same cookie set, which UpdateUserInfo later uses.
                isTrustBrowser = cookieStatus.isTrusted;

                if (cookieStatus.isLoggedIn)
                {
                    await ProcessLoginSuccessAsync(cookies);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LoginCheck Error: {ex.Message}");
            }
        }

        // 判斷是否適合進行 Cookie 檢查（避免登入過程中誤判）
        private bool IsWebViewReadyForCheck()
        {
            // Returns false until the CoreWebView2 is created, because the cookie manager is not
            // available before that.
            if (LoginWebView == null || LoginWebView.CoreWebView2 == null) return false;

            // 如果只在 idmsa 網域，代表還在輸入帳密或雙重認證中，直接跳過
            return !LoginWebView.Source.ToString().ToLower().Contains("idmsa.apple.com");
        }

        // 分析 Cookie 以判斷登入狀態與信任狀態
        private (bool isLoggedIn, bool isTrusted) AnalyzeCookieStatus(IEnumerable<CoreWebView2Cookie> cookies)
        {
            // Scans every cookie without stopping early. For example, a set containing webservices
            // and an X-APPLE-WEBAUTH-USER value with "s=1" gives (true, true).
            bool isLoggedIn = false;
            bool isTrusted = false;

            foreach (var cookie in cookies)
            {
                // 檢查登入狀態：只要有 WebAuth Token 或是 webservices 其中之一就是登入成功
                if (cookie.Name == "X-APPLE-WEBAUTH-PCS-Documents" || cookie.Name == "webservices")
                {
                    // 找到任何一個代表已登入的 Token 就可以跳出了
                    isLoggedIn = true;
                }

                // 檢查是否為「這台裝置已信任」：
                // 在 X-APPLE-WEBAUTH-USER Cookie 裡含有 "s=1" 代表已完成 6 碼驗證並成功保存信任
                if (cookie.Name == "X-APPLE-WEBAUTH-USER" && !string.IsNullOrWhiteSpace(cookie.Value))
                {
                    // Plain substring test: any occurrence of "s=1" anywhere in the value counts.
                    if (cookie.Value.Contains("s=1"))
                    {
                        isTrusted = true; // 標記為已完成完整驗證
                    }
                }
            }

            // 返回：(是否登入中, 是否為完整信任過的裝置)
            return (isLoggedIn, isTrusted);
        }

        // 處理登入成功後的初始化流程
        private async Task ProcessLoginSuccessAsync(IEnumerable<CoreWebView2Cookie> cookies)
        {
            // The timer is stopped first so later ticks do not run the login flow again while the
            // session is being set up.
            loginCheckTimer.Stop();
            Console.WriteLine("登入成功！");

            // 1. 將 WebView2 Cookies 轉成 .NET CookieContainer
            var cookieContainer = new CookieContainer();
            // This local container is separate from the public cookieContainer field, which is
            // left unchanged.
            foreach (var cookie in cookies)
            {
                var netCookie = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
                cookieContainer.Add(netCookie);
            }

            // The busy indicator set here stays on if InitializeICloudSession returns early
            // because no dsID is found.
            if (CloseWebViewBtn != null) CloseWebViewBtn.Visibility = Visibility.Collapsed;
            LoadingIndicator.IsBusy = true;

            // 2. 初始化 iCloud API Client (關鍵：解決進時狀態查詢)
            await InitializeICloudSession(cookieContainer);
        }

        // 取回路徑，開始將目前目錄堆疊加入集合
        private void InitializeRootFolder()
        {
            // Resets navigation to a single root entry; the ID string is the root folder
            // identifier passed to GetFolderContents.
            folderIdStack.Clear();
            folderNameStack.Clear();
            string rootId = "FOLDER::com.apple.CloudDocs::root"; 
            folderIdStack.Push(rootId);
            folderNameStack.Push("iCloud Drive");
            
            UpdatePathUI();
            // Not awaited, so the breadcrumb appears before the listing finishes loading.
            LoadFolderContent(rootId); 
        }

        // 取回檔案資訊
        private async Task LoadFolderContent(string folderId)
        {
            // Asks IcloudDownloader for the folder's children, so IcloudDownloader.Initialize must
            // have run first.
            LoadingIndicatorUI.IsBusy = true;
            List<iCloudFileItem> items = await IcloudDownloader.Instance.GetFolderContents(folderId);

            // Only items typed "FILE" or "FOLDER" are shown, each with its icon; items of any
            // other type are dropped.
            FileListView.Items.Clear();
            Uri imgFile = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select file.png", UriKind.Relative);
            Uri imgFolder = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select folder.png", UriKind.Relative);

            List<iCloudFileItem> itemListTmp = new List<iCloudFileItem>();

            foreach (var item in items)
            {
                if (item.type == "FILE")
                {
                    item.uri_ImgUri = imgFile;
                    itemListTmp.Add(item);
                }
                else if (item.type == "FOLDER")
                {
                    item.uri_ImgUri = imgFolder;
                    itemListTmp.Add(item);
                }
            }

            foreach (var item in itemListTmp)
            {
                FileListView.Items.Add(item);
            }

            // Every load hides the login browser and shows the file grid, so the first successful
            // load switches the window from login mode to browse mode.
            WebViewGrid.Visibility = Visibility.Collapsed;
            UIGrid.Visibility = Visibility.Visible;
            LoadingIndicatorUI.IsBusy = false;
        }

        //       取得路徑
        private void UpdatePathUI()
        {
            // Rebuilds every breadcrumb button from the stacks each time, so the buttons always
            // match the current navigation depth.
            PathWrapPN.Children.Clear();

            // 取出 ID 與 名稱並反轉方便顯示順序
            var idList = folderIdStack.ToArray().Reverse().ToList();
            // Stack.ToArray returns the top first, so reversing puts the root first: pushes of
            // root, A, B give [B, A, root], which becomes root, A, B.
            var nameList = folderNameStack.ToArray().Reverse().ToList();

            for (int i = 0; i < idList.Count; i++)
            {
                // Each button shows the name followed by " > " and carries the folder ID in Tag
                // for Breadcrumb_Click; OKBtn_Click later strips that suffix.
                Button breadcrumbBtn = new Button
                {
                    Content = nameList[i] + " > ",
                    Tag = idList[i] // 將 ID 綁定在 Tag
                };
                breadcrumbBtn.SetResourceReference(StyleProperty, "CloudPathBtn");
                breadcrumbBtn.Click += Breadcrumb_Click;
                PathWrapPN.Children.Add(breadcrumbBtn);
            }
        }

        // 點擊路徑按扭跳轉動作
        private void Breadcrumb_Click(object sender, RoutedEventArgs e)
        {
            // The clicked ID is always one still on the stack, because the buttons are rebuilt
            // from it after every change.
            string targetId = ((Button)sender).Tag.ToString();

            // 智慧判斷：如果是點擊當前頭部目錄就退出，避免多按
            if (folderIdStack.Peek() == targetId) return;

            // 往前跳轉
            while (folderIdStack.Count > 0 && folderIdStack.Peek() != targetId)
            {
                // Pops both stacks together until the clicked folder is on top; clicking the root
                // button from depth 3 pops two entries from each stack.
                folderIdStack.Pop();
                folderNameStack.Pop();
            }

            UpdatePathUI();
            LoadFolderContent(targetId);
        }

        // 關閉原生登入視窗
        private void CloseWebViewBtn_Click(object sender, RoutedEventArgs e)
        {
            // WebView2 keeps its cookies in the profile folder on disk, so closing here does not
            // sign the user out.
            this.Close(); // 直接關閉視窗，不影響 Cookie 裡的 iCloud 登入狀態
        }

        // 解析 X-APPLE-WEBAUTH-USER Cookie 獲取 dsID
        private string ParseDsidFromCookie(CookieContainer container)
        {
            // Strips surrounding quotes, splits the cookie value on ':' and keeps the text after
            // the first "d=" part; for example a value a:d=123:b gives "123". Returns "" when the
            // cookie or that part is absent.
            return container.GetCookies(new Uri(iCloudHomeUrl))
                .Cast<Cookie>()
                .Where(c => c.Name == "X-APPLE-WEBAUTH-USER")
                .SelectMany(c => c.Value.Trim('"').Split(':'))
                .FirstOrDefault(part => part.StartsWith("d="))?.Substring(2) ?? "";
        }
        // iCloud API 初始化函數
        private async Task InitializeICloudSession(CookieContainer container)
        {
            // Without a dsID no API client is built, the downloader is not set up and no folder is
            // loaded.
            currentDsid = ParseDsidFromCookie(container);
            if (string.IsNullOrEmpty(currentDsid)) return;

            // --- 核心修正：將 Cookie 映射到 icloud.com 根目錄 ---
            // 建立一個只針對 client 有效的高級 Cookie 容器
            var apiContainer = new CookieContainer();
            // Only cookies that match the home URL are copied.
            var originalCookies = container.GetCookies(new Uri(iCloudHomeUrl));

            foreach (Cookie cookie in originalCookies)
            {
                // 強制將原本鎖死在登入網址子路徑的 Cookie (如 /path/aa0) 
                // 複製一份到根目錄路徑 (/)，這是 iCloud API 認證的關鍵
                apiContainer.Add(new Cookie(cookie.Name, cookie.Value, "/", ".icloud.com"));
            }

            // The handler sends the copied cookies on every request and transparently decompresses
            // gzip or deflate responses.
            var handler = new HttpClientHandler
            {
                CookieContainer = apiContainer,
                UseCookies = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };

            driveClient = new HttpClient(handler);

            // 模擬瀏覽器環境
            driveClient.DefaultRequestHeaders.Add("Origin", iCloudHomeUrl);
            // Origin and Referer are both set to the home URL on every request this client sends.
            driveClient.DefaultRequestHeaders.Add("Referer", iCloudHomeUrl);

            // Must finish before the check below, because it fills driveBaseUrl and docBaseUrl.
            await GetDriveWebserviceUrl();

            if (!string.IsNullOrEmpty(driveBaseUrl))
            {
                // The download-URL callback ignores the zone argument and resolves URLs by ID
                // through this window's client and docBaseUrl.
                IcloudDownloader.Initialize(driveClient, driveBaseUrl, currentDsid, async (id, zone) => {
                    // C# 實作獲取下載 URL
                    return await GetDownloadUrlViaHttpClient(id);
                });

                InitializeRootFolder();
            }
        }

        // 獲取 WebService URLs
        private async Task GetDriveWebserviceUrl()
        {
            try
            {
                // POST with no body; on a non-success status both URLs stay unchanged, which means
                // null on a first login.
                HttpResponseMessage response = await driveClient.PostAsync(ICloudSetupUrl, null);
                if (!response.IsSuccessStatusCode) return;

                string jsonString = await response.Content.ReadAsStringAsync();
                // JObject.Parse throws on non-JSON text; the catch below only logs it.
                JObject data = JObject.Parse(jsonString);

                // 1. 提取服務 URL
                ExtractServiceUrls(data);

                // 2. 提取並更新使用者資訊
                UpdateUserInfo(data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetDriveWebserviceUrl Error: {ex.Message}");
            }
        }
       // 私有輔助：負責解析 Webservices 節點
        private void ExtractServiceUrls(JObject data)
        {
            // Each service URL is set only when its node exists; a missing url value passes null
            // into CleanUrl and stores null.
            var webservices = data["webservices"];
            if (webservices == null) return;

            if (webservices["drivews"] != null)
            {
                driveBaseUrl = CleanUrl(webservices["drivews"]["url"]?.ToString());
            }

            if (webservices["docws"] != null)
            {
                docBaseUrl = CleanUrl(webservices["docws"]["url"]?.ToString());
                Console.WriteLine($"[C#] DocWS URL: {docBaseUrl}");
            }
        }

        // 私有輔助：負責解析使用者資訊 (姓名)
        private void UpdateUserInfo(JObject data)
        {
            // Writes the last name followed by the first name, with no separator, only for trusted
            // browsers; any other case blanks the entry, which makes InitializeWebView clear the
            // profile on the next start.
            var dsInfo = data["dsInfo"];
            // 只有在信任瀏覽器的狀態下才更新 INI 裡的名稱

            if (dsInfo != null && isTrustBrowser)
            {
                string firstName = dsInfo["firstName"]?.ToString();
                string lastName = dsInfo["lastName"]?.ToString();

                if (!string.IsNullOrEmpty(firstName))
                {
                    Console.WriteLine($"[C#] 使用者姓名: {lastName} {firstName}");
                }

                // A missing name part adds nothing: null plus null gives "", which later counts as
                // not signed in.
                RwIni.WriteValue(global_var.iCloudSection, global_var.iCloudName, lastName + firstName);

            }
            else
            {
                RwIni.WriteValue(global_var.iCloudSection, global_var.iCloudName, "");
            }
        }
        // 輔助方法：清洗 URL
        private static string CleanUrl(string rawUrl)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(rawUrl)) return rawUrl;
            string cleaned = rawUrl.Replace(":443", "");
            if (cleaned.StartsWith("http:"))
            {
                cleaned = cleaned.Replace("http:", "https:");
            }
            return cleaned;
        }

        /// <summary>
        /// 呼叫 API 取得真正下載連結
        /// </summary>
        public async Task<string> GetDownloadUrlViaHttpClient(string inputId)
        {
            try
            {
                // Returns null whenever the document service URL is unknown, for example when the
                // setup call failed.
                if (string.IsNullOrEmpty(docBaseUrl)) return null;

                String cleanId = inputId;
                // Keeps only the text after the last "::"; for example FILE::zone::ABC becomes
                // ABC, and an ID without "::" is used as is.
                if (inputId.Contains("::"))
                {
                    var parts = inputId.Split(new[] { "::" }, StringSplitOptions.None);
                    cleanId = parts[parts.Length - 1];
                }

                Console.WriteLine($"[C#] Original ID: {inputId}");
                Console.WriteLine($"[C#] Cleaned ID:  {cleanId}");

                // Every request carries a new upper-case GUID as clientId and the session's dsID.
                string apiUrl = $"{docBaseUrl}/ws/com.apple.CloudDocs/download/batch?" +
                                $"appIdentifier=iclouddrive&" +
                                $"clientBuildNumber=2314Project40&" +
                                $"clientMasteringNumber=2314B28&" +
                                $"clientId={Guid.NewGuid().ToString().ToUpper()}&" +
                                $"dsid={this.currentDsid}";

                // Serialises to a one-element array such as [{"document_id":"ABC"}], sent as UTF-8
                // with the text/plain content type.
                var requestObj = new[] { new { document_id = cleanId } };
                string jsonBody = JsonConvert.SerializeObject(requestObj);
                var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "text/plain");

                // 使用 driveClient 發送請求
                var response = await driveClient.PostAsync(apiUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string resJson = await response.Content.ReadAsStringAsync();
                    var jArray = Newtonsoft.Json.Linq.JArray.Parse(resJson);

                    // Only the first element of the response is examined; an empty array falls
                    // through and returns null.
                    if (jArray.Count > 0)
                    {
                        // A data_token URL takes precedence; a package_token URL is used only when
                        // no data_token URL is present.
                        var item = (Newtonsoft.Json.Linq.JObject)jArray[0];

                        // 嘗試路徑 A: data_token (直連檔案)
                        if (item["data_token"] != null && item["data_token"]["url"] != null)
                        {
                            string url = item["data_token"]["url"].ToString();
                            // 優先查找直連檔案
                            return url;
                        }

                        // 嘗試路徑 B: package_token (針對壓縮檔/資料夾)
                        if (item["package_token"] != null && item["package_token"]["url"] != null)
                        {
                            string url = item["package_token"]["url"].ToString();
                            return url;
                        }
                    }
                }
                else
                {
                    // The error body is logged, and the method then returns null.
                    string err = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[C#] Download API Error ({response.StatusCode}): {err}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[C#] Exception getting download URL: {ex.Message}");
            }
            // Reached on any failure path: error status, empty array, no token URL, or an
            // exception.
            return null;
        }

        /// <summary>
        /// Converting to Dictionary
        /// </summary>
        public Dictionary<string, string> convertToDictString(String values)
        {
            // Throws when the JSON holds values that cannot be read as strings; the result is null
            // for the literal null.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(values);
        }

        public Dictionary<string, object> convertToDict(String values)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(values);
        }

        /// <summary>
        /// Shifts the window by half the size change so its centre stays put; growing the height
        /// from 400 to 600 moves Top up by 100.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (sizeInfo.HeightChanged)
                this.Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
            if (sizeInfo.WidthChanged)
                this.Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
        }


        private void FileListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DataContext of the clicked element is the list item; clicking empty space yields
            // null and does nothing.
            var item = ((FrameworkElement)e.OriginalSource).DataContext as iCloudFileItem;
            if (item != null && item.type == "FOLDER")
            {
                // Pushes both stacks before reloading, so the breadcrumb and the later back
                // navigation include the new folder.
                folderIdStack.Push(item.drivewsid);
                folderNameStack.Push(item.name);
                UpdatePathUI();
                LoadFolderContent(item.drivewsid);
            }
        }

        /// <summary>
        /// Blanking the name makes the next InitializeWebView clear the WebView profile.
        /// </summary>
        public void ResetSettingIni()
        {
            RwIni.WriteValue(global_var.iCloudSection, global_var.iCloudName, "");
        }

        #region Implement checkbox in list

        private void SelectAllCheckbox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selection drives the row checkboxes; the header checkbox only selects or clears the
            // whole list.
            if (SelectAllCheckbox.IsChecked == true)
            {
                // Select elements
                FileListView.SelectAll();
            }
            else
            {
                // Unselect elements
                FileListView.UnselectAll();
            }
        }

        private void CheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The header is ticked only when every item is selected; an empty list has 0 of 0
            // selected and so ticks it.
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

        /// <summary>
        /// SelectAll text when focus on textbox
        /// </summary>
        private void SelectAllText(Object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        #region Keyboard event
        /// <summary>
        /// Checking if input is number[0-9]
        /// </summary>
        public static bool isInputNumber(KeyEventArgs e)
        {
            // Digits from the main row or the number pad, Backspace, Delete and the left and right
            // arrows are let through and return true.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                (e.Key == Key.Back) || (e.Key == Key.Delete) ||
                (e.Key == Key.Left) || (e.Key == Key.Right))
            {
                return true;
            }

            // Any other key except Tab is marked handled, which stops it from reaching the
            // TextBox; Tab is left unhandled so focus can still move.
            if (e.Key != Key.Tab)
                e.Handled = true;

            return false;
        }

        /// <summary>
        /// Method name     -   VerifyCodePreviewKeyDown
        /// Method function -   Setup KeyEvent when every textbox pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VerifyCodePreviewKeyDown(object sender, KeyEventArgs e)
        {
            /* Textbox name : twoFATb_1 ~ twoFATb_6 */
            TextBox sourcedTextbox = (TextBox)sender;

            // Only boxes whose name contains twoFA or twoSA are filtered; the return value is
            // ignored because the effect comes from e.Handled.
            if (sourcedTextbox.Name.Contains("twoFA") || sourcedTextbox.Name.Contains("twoSA"))
            {
                isInputNumber(e);
            }
        }

        private void FileItemLeftMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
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

        #endregion

        // ==========================================
        // ➡️ 底部工具列 (向上返回與全選)
        // ==========================================
        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            // 防呆保護：如果已經回到最上層 (只剩 1 個 ID，代表 Root)，就不做任何動作
            if (folderIdStack.Count <= 1) return;

            // 往上跳一層：彈出目前的 ID 與 名稱
            folderIdStack.Pop();
            // At depth 2 or more, pops one entry from each stack and reloads the new top; at the
            // root it returns early.
            if (folderNameStack.Count > 0) folderNameStack.Pop();

            // 抓取新的上層 ID 進行載入
            string parentFolderId = folderIdStack.Peek();

            // 重新讀取檔案並畫面更新
            UpdatePathUI();
            LoadFolderContent(parentFolderId);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.SelectAll();
        }

        private void UnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.UnselectAll();
        }

        /// <summary>
        /// DialogResult false tells the caller the selection was cancelled.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }



        /// <summary>
        /// Relative folder path set by OKBtn_Click, without the root name and ending in a
        /// backslash, or empty at the root.
        /// </summary>
        public string Paths { get; set; }

        /// <summary>
        /// Sums the selected items' sizes, then builds Paths from the breadcrumb and hides the
        /// window with a true result. Any error during sizing leaves the previous capacity values
        /// in place.
        /// </summary>
        private async void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // 顯示忙碌指示器並停用按鈕
            LoadingIndicatorUI.IsBusy = true;
            OKBtn.IsEnabled = false;

            try
            {
                // 1. 取得選取的項目並轉換為 List
                // FileListView.SelectedItems 是非泛型的 IList，需轉換
                var selectedItems = FileListView.SelectedItems.Cast<iCloudFileItem>().ToList();

                // 2. 呼叫遞迴計算大小 (這時候會在這裡等待，直到計算完成)
                long totalBytes = await CalculateSizeRecursively(selectedItems);

                // 3. 將計算結果存入您原本的變數 (確保外部存取一致性)
                string displaySize = SizeConverter.GetBytesReadable(totalBytes);
                // Stored in bytes, with the readable form produced by SizeConverter alongside.
                this.iCloudCapacity = totalBytes;
                this.iCloudCapacityString = displaySize;
            }
            catch (Exception)
            {
                LoadingIndicatorUI.IsBusy = false;
            }
            finally
            {
                // 4. 隱藏忙碌指示器並啟用按鈕
                LoadingIndicatorUI.IsBusy = false;
                OKBtn.IsEnabled = true;
            }

            // --- 以下處理原本的麵包屑路徑拼接 ---
            StringBuilder pathBuilder = new StringBuilder();

            // 遍歷您原本的路徑 WrapPanel
            foreach (object child in this.PathWrapPN.Children)
            {
                // Rebuilds the path from the button captions rather than the stacks, so it uses
                // the displayed names in root-first order.
                if (child is Button btn)
                {
                    // 安全取得字串內容
                    var content = btn.Content as string;
                    if (content != null)
                    {
                        // 移除末端的 " >" 符號並加上反斜線
                        pathBuilder.Append(content.Replace(">", "").Trim());
                        // Each caption loses its '>' and spaces and gains a backslash: root, then
                        // Photos, gives iCloud Drive\Photos\.
                        pathBuilder.Append('\\');
                    }
                }
            }

            // 取得完整字串並處理切換
            string fullPath = pathBuilder.ToString();

            // 如果路徑有長度超過某個前綴(例如 "iCloud \") 則進行切片
            // 注意：這裡假設您的 UI 第一個按鈕永遠是根目錄名稱
            if (fullPath.Length > 13)
            {
                // The first 13 characters are the root caption plus its backslash, so iCloud
                // Drive\Photos\ becomes Photos\; at the root the path is exactly 13 characters
                // long, so the else branch applies.
                this.Paths = fullPath.Substring(13);
            }
            else
            {
                this.Paths = string.Empty; // 或根目錄的特定處理
            }

            // The window is hidden rather than closed, so the caller can still read Paths and the
            // capacity fields from it.
            this.DialogResult = true;
            this.Hide();
        }

        /*  讀取檔案大小的函數
        計算體積大小 */

        private async Task<long> CalculateSizeRecursively(List<iCloudFileItem> items)
        {
            // Walks the selected items depth first: a file adds its lsize and a folder adds the
            // total of its fetched children. A file of 100 plus a folder holding a file of 50
            // gives 150.
            long totalSize = 0;

            foreach (var item in items)
            {
                if (item.type == "FILE")
                {
                    totalSize += item.lsize;
                }
                else if (item.type == "FOLDER")
                {
                    // A folder whose listing fails adds 0, and the other items are still counted.
                    try
                    {
                        // 呼叫現有的 GetFolderContents 遞迴加總
                        var children = await IcloudDownloader.Instance.GetFolderContents(item.drivewsid);
                        // Folders are fetched one after another, so a deep tree means one request
                        // per folder, made in sequence.
                        totalSize += await CalculateSizeRecursively(children);
                    }
                    catch (Exception ex)
                    {
                        // 記錄單個資料夾讀取失敗，但不影響其他資料夾的計算
                        Console.WriteLine($"計算資料夾大小失敗 ({item.name}): {ex.Message}");
                    }
                }
            }
            // Items typed neither FILE nor FOLDER add nothing; an empty list returns 0.
            return totalSize;
        }
    }
}
