/*
 * Runs a WPF dialog that signs a user into Google Drive through a loopback OAuth flow shown in an
 * embedded WebView2, keeps the encrypted tokens and expiry in a shared INI file, and lets the user
 * browse and pick Drive items. CheckAuthStart chooses the path: a stored access token goes
 * straight to GetData, otherwise CheckAuth builds the request and NavigationStarting catches the
 * redirect, exchanges the code, stores the tokens and then calls GetData. GetData and every read
 * of GDService.DriveService go through CheckData, which refreshes an expired token and rebuilds
 * the static Drive and OAuth2 services. Folder listing and size totals run on BackgroundWorker
 * threads and marshal UI changes through the Dispatcher, while breadcrumb buttons in PathWrapPN
 * track the current folder depth. OK sums the sizes of the selected items and turns the breadcrumb
 * labels into the Paths string.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Microsoft.AppCenter.Crashes;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// GoogleDrive.xaml 的互動邏輯
    /// </summary>
    public partial class GoogleDriveWindow : Window
    {
        private string s_CurrentDropboxPath = string.Empty;
        private string s_DestPath = string.Empty;

        /// <summary>
        /// Readable form of the selection total, set by FileSizeDoWork from GoogleDriveCapacity.
        /// </summary>
        public string GDCapacity = "";
        /// <summary>
        /// Running byte total for the current OK click; GoogleDriveFileSize resets it to zero, and
        /// both it and the recursive GetFolderInfo add to it.
        /// </summary>
        public double GoogleDriveCapacity { get; set; }
        public string s_AccountMail { get; set; } = "";
        public string s_AccountPhoto { get; set; } = "";
        /// <summary>
        /// Shared by every window and by the static CheckData; holds the encrypted access token,
        /// refresh token, expiry, email and photo under the GDSection keys.
        /// </summary>
        public static RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + @"\Setting.ini");
        public string GoogleLogonPath = string.Empty;

        //Main
        private MainWindow mainWnd;

        /// <summary>
        /// Wraps the Drive service so each read of DriveService first runs CheckData on the stored
        /// token, which can refresh it and replace gdService before it is returned.
        /// </summary>
        public class CustomDriveService
        {
            private DriveService gdService;
            public DriveService DriveService
            {
                get
                {
                    // CheckData assigns back through the setter, so the value returned below is
                    // the one just built, or the previous one if CheckData returned early or
                    // failed.
                    CheckData(TextEncrypt.desDecryptBase64(RwIni.ReadValue(global_var.GDSection, global_var.gdToken)));
                    if (gdService != null && gdService.HttpClient != null)
                    {
                        // Raises the HTTP timeout to one hour on every read, since each read may
                        // hand back a newly built service.
                        gdService.HttpClient.Timeout = TimeSpan.FromHours(1);
                    }
                    return gdService;
                }
                set
                {
                    gdService = value;
                }
            }
        }


        /// <summary>
        /// Static, so the service built during sign-in stays available to later windows and to the
        /// static CheckData.
        /// </summary>
        public static CustomDriveService GDService = new CustomDriveService();
        /// <summary>
        /// Set only by CheckData, alongside the Drive service and with the same credential; GetData
        /// reads it for the user's email and picture.
        /// </summary>
        public static Oauth2Service oauthSerivce = null;

        //google stats
        double d_AllDLCount = 0;
        double d_CurrentDLCount = 0;
        int i_ErrorCount = 0;
        System.Windows.Threading.DispatcherTimer timer = null;
        System.Diagnostics.Stopwatch stopWatch = null;
        private string TimeElapsed;

        /// <summary>
        /// Static and replaced by each new window, so all windows share the most recently created
        /// tracker.
        /// </summary>
        public static GoogleTracker Gtracker;
        public GoogleDriveWindow()
        {
            InitializeComponent();
            WebBrowserHelper.FixBrowserVersion();
            // Lets the static CheckData reach this window's dispatcher to log out and close on
            // failure; OnClosed sets it back to null.
            Instance = this;
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");

            // Subscribed before WebView2 is ready; NavigationStarting ignores navigations until
            // CheckAuth has built oauthRequest.
            browser.NavigationStarting += Browser_NavigationStarting;
            browser.NavigationCompleted += Browser_NavigationCompleted;

            // 初始化 WebView2
            _ = InitializeWebView2Async();
        }

        /// <summary>
        /// 初始化 WebView2 控制項
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            try
            {
                string sUserPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The profile folder under local application data is created if needed, because
                // the environment below is built with it as its user data folder.
                string sWebView2DataFolder = Path.Combine(sUserPath, "Galvonia", "Elite", "WebView2Data", "GoogleDrive");
                
                // 確保資料夾存在
                if (!Directory.Exists(sWebView2DataFolder))
                {
                    Directory.CreateDirectory(sWebView2DataFolder);
                }

                // 建立 WebView2 環境
                var env = await CoreWebView2Environment.CreateAsync(null, sWebView2DataFolder, null);
                
                // Binds the control to that environment; the cookie wipe after it removes any
                // earlier Google session, so sign-in starts from an empty session.
                await browser.EnsureCoreWebView2Async(env);
                
                // 清除舊的登入 session
                browser.CoreWebView2.CookieManager.DeleteAllCookies();
            }
            catch (Exception ex)
            {
                // Failures are only logged; the window stays open with a browser that may never
                // load the sign-in page.
                AppLog.LogEX("GoogleDrive WebView2 Init", ex.ToString());
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Keeps the window centered as its content resizes: growing from 400 to 600 pixels
            // high moves Top up by 100, and shrinking moves it down the same way. Left below does
            // the same with width.
            if (sizeInfo.HeightChanged)
                Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;

            if (sizeInfo.WidthChanged)
                Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
        }

        public void CheckAuthStart()
        {
            //check auth stuff
            GoogleLogonPath = Path.Combine(Environment.GetFolderPath(
                                           Environment.SpecialFolder.ApplicationData),
                                           "Veldetia.Elite.Auth.GoogleDrive",
                                           "Google.Apis.Auth.OAuth2.Responses.TokenResponse") +
                                           "-" + Environment.UserName;

            // The stored value is the DES-Base64 encrypted access token; it is decrypted before
            // use, and an empty value, as left by ResetSettingIni, starts a fresh sign-in.
            string userToken = GoogleDriveWindow.RwIni.ReadValue(global_var.GDSection, global_var.gdToken);
            if (!string.IsNullOrEmpty(userToken))
            {
                // Runs on the calling thread and makes blocking network calls; the grid switch
                // below is only queued and runs after it.
                GetData(TextEncrypt.desDecryptBase64(userToken));
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AuthGrid.Visibility = Visibility.Collapsed;
                    UIGrid.Visibility = Visibility.Visible;
                    WebviewGrid.Visibility = Visibility.Collapsed;
                }));
            }
            else
            {
                // A new state object per sign-in; NavigationStarting stores the exchanged token in
                // it.
                State = new OAuthState();
                // CheckAuth builds the request off the UI thread and then hops back through the
                // dispatcher to point the browser at the authorization page.
                Thread tdAuth = new Thread(CheckAuth);
                tdAuth.Start();
            }
        }

        public OAuthState State { get; set; }
        private OAuthRequest oauthRequest;

        public static GoogleDriveWindow Instance { get; private set; }
        /// <summary>
        /// Clearing Instance stops the static CheckData from dispatching a logout and Close to a
        /// window that is already closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Instance = null;
        }

        private void Browser_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            // Nothing is intercepted until CheckAuth has built the request, so early navigations
            // load normally.
            if (oauthRequest == null)
                return;
            string finalURL = e.Uri;
            // A case-insensitive prefix match on the loopback redirect URI marks the end of the
            // flow; the navigation is cancelled so the browser never loads the local address, and
            // the code is read from the query string instead.
            if (finalURL.StartsWith(oauthRequest.RedirectUri, StringComparison.InvariantCultureIgnoreCase))
            {
                e.Cancel = true;
                Dispatcher.Invoke(new Action(() =>
                {
                    browser.Visibility = Visibility.Hidden;
                    BusyIndicator.IsBusy = true;
                }));
                var uri = new Uri(finalURL);
                var error = HttpUtility.ParseQueryString(uri.Query)["error"];
                var state = HttpUtility.ParseQueryString(uri.Query)["state"];
                var code = HttpUtility.ParseQueryString(uri.Query)["code"];
                // A missing state parameter yields null and so fails the comparison too. Either an
                // error or a mismatched state leaves through the leave button's click, the same
                // exit as the user pressing it.
                if (error != null || state != oauthRequest.State)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        BusyIndicator.IsBusy = false;

                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "GoogleDrive-" + error);
                        AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Fail + ": " + error);

                        LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }));

                    return;
                }

                try
                {
                    // The code exchange blocks this handler until it returns. Access token,
                    // refresh token and expiry are each encrypted before being written, and any
                    // failure in this block only logs and leaves through the same button.
                    State.Token = oauthRequest.ExchangeCodeForAccessToken(code);
                    GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdToken, TextEncrypt.desEncryptBase64(State.Token.AccessToken));
                    GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdRefreshToken, TextEncrypt.desEncryptBase64(State.Token.RefreshToken));

                    // Stores the expiry as seconds since 1970-01-01 as text, for example 3600 for
                    // one hour past that instant; CheckData parses it back the same way.
                    double sec = (State.Token.ExpirationDate - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
                    GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdExpires, TextEncrypt.desEncryptBase64(sec.ToString()));

                    //New EA Tracker
                    var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_SignedIn, version.ToString());
                    AppLog.LogCrash(WhatEvent.Func_GoogleDrive_SignedIn);

                    Dispatcher.Invoke(new Action(() =>
                    {
                        // GetData runs inside a synchronous Invoke, so this handler waits until
                        // the user info call is done and the root listing has been started.
                        GetData(State.Token.AccessToken);
                    }));
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("ExchangeToken", ex.ToString());
                    Dispatcher.Invoke(new Action(() =>
                    {
                        LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }));
                }
            }
        }

        private void Browser_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failed navigations are inspected, and of those only the three connection errors
            // below show a message and leave; other failures are ignored and the page stays as it
            // is.
            if (!e.IsSuccess)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    switch (e.WebErrorStatus)
                    {
                        case CoreWebView2WebErrorStatus.ConnectionAborted:
                        case CoreWebView2WebErrorStatus.Disconnected:
                        case CoreWebView2WebErrorStatus.HostNameNotResolved:
                            BusyIndicator.IsBusy = false;
                            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation,
                                                              "/Images/ic_log_info.png",
                                                              Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
#pragma warning disable CS4014 // 因為此呼叫不會等候，在完成呼叫之前將會繼續執行現在的方法
                            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "GoogleDrive-" + e.WebErrorStatus.ToString());
#pragma warning restore CS4014 // 因為此呼叫不會等候，在完成呼叫之前將會繼續執行現在的方法
                            AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Fail + ": " + e.WebErrorStatus.ToString());
                            LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                            break;
                    }
                }));
            }
        }

        private async void CheckAuth()
        {
            try
            {
                // Read-only Drive scopes for listing and sizing files, plus profile and email so
                // GetData can read the user info.
                string[] scope = new string[]
                {
                    DriveService.Scope.DriveMetadataReadonly,
                    DriveService.Scope.DriveReadonly,

                    Oauth2Service.Scope.UserinfoProfile,
                    Oauth2Service.Scope.UserinfoEmail
                };

                // Must be set before the browser navigates, since NavigationStarting compares
                // redirects against its RedirectUri and State.
                this.oauthRequest = OAuthRequest.BuildLoopbackRequest(scope);

                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    // If no authorization URI was produced, the browser is left as it is and no
                    // error is shown.
                    if (this.oauthRequest != null && !string.IsNullOrEmpty(this.oauthRequest.AuthorizationRequestUri))
                    {
                        browser.Source = new Uri(this.oauthRequest.AuthorizationRequestUri);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Any failure building the request logs, shows the cloud error, logs the user out
                // and closes the window.
                AppLog.LogEX("Google Drive CheckAuth", ex.ToString());
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, 
                                                      "/Images/ic_log_fail.png", 
                                                      Win_Elite_App.Resources.Resources.LCloudError);

                    CloudPg.TriggerGoogleDriveLogout();
                    Close();
                }));
            }
        }

        /// <summary>
        /// Turns the stored token into the static Drive and OAuth2 services. If the stored expiry
        /// has passed, it first trades the stored refresh token for a new access token and writes
        /// the new token and expiry back. When no expiry is stored, or an expired token has no
        /// refresh token, it returns without building anything and leaves the services as they
        /// were.
        /// </summary>
        protected static void CheckData(string userToken)
        {
            try
            {
                string expirationStr = GoogleDriveWindow.RwIni.ReadValue(global_var.GDSection, global_var.gdExpires);
                if (string.IsNullOrEmpty(expirationStr))
                    return;

                expirationStr = TextEncrypt.desDecryptBase64(expirationStr);
                // Reverses the encoding written at sign-in: a stored "3600" becomes 1970-01-01
                // 01:00:00, which is then compared with local DateTime.Now.
                var expiration = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(double.Parse(expirationStr));
                if (DateTime.Now > expiration)
                {
                    // need to refresh
                    string refreshToken = GoogleDriveWindow.RwIni.ReadValue(global_var.GDSection, global_var.gdRefreshToken);
                    if (string.IsNullOrEmpty(refreshToken))
                        return;

                    OAuthToken token = new OAuthToken();
                    token.RefreshToken = TextEncrypt.desDecryptBase64(refreshToken);

                    // Refresh returns a new token object; only its access token and expiry are
                    // written back, not a refresh token.
                    token = OAuthRequest.Refresh(token);
                    GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdToken, TextEncrypt.desEncryptBase64(token.AccessToken));

                    double sec = (token.ExpirationDate - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
                    GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdExpires, TextEncrypt.desEncryptBase64(sec.ToString()));

                    // From here on, the refreshed token replaces the one the caller passed in.
                    userToken = token.AccessToken;
                }

                // The credential sees the token as issued now with a one-hour life and carries no
                // refresh token, so renewal depends on the stored-expiry check above each time
                // CheckData runs.
                var token2 = new TokenResponse
                {
                    AccessToken = userToken,
                    ExpiresInSeconds = 3600, // 1 hour
                    Issued = DateTime.Now,
                };

                // Client id and secret come from app settings; the authorization code flow built
                // from them only backs the credential here.
                var ClientId = ConfigurationManager.AppSettings["GoogleClientId"];
                var ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"];
                var credential = new UserCredential(new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = new ClientSecrets
                    {
                        ClientId = ClientId,
                        ClientSecret = ClientSecret,
                    }
                }), Environment.UserName, token2);
                // Assigning through the setter replaces the shared service; callers reading
                // DriveService get this object right after.
                GDService.DriveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia",
                });

                oauthSerivce = new Oauth2Service(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia",
                });
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Google Drive CheckData", ex.ToString());
                // Static code can reach a window only through Instance; with no open window, the
                // failure is only logged.
                if (Instance != null)
                {
                    Instance.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CloudPg.TriggerGoogleDriveLogout();
                        Instance.Close();
                    }));
                }
            }
        }//END CheckData

        /// <summary>
        /// Builds the services, reads the account's email and picture into the properties and the
        /// INI, switches to the browsing grid and starts listing the root. Any failure, including a
        /// null OAuth2 service after an early return from CheckData, shows the cloud error, logs
        /// out and closes.
        /// </summary>
        private void GetData(string userToken)
        {
            try
            {
                CheckData(userToken);

                Userinfo userInfo = oauthSerivce.Userinfo.Get().Execute();
                s_AccountMail = userInfo.Email;
                s_AccountPhoto = userInfo.Picture;
                GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.wordEmail, TextEncrypt.desEncryptBase64(s_AccountMail));
                GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.wordPhoto, TextEncrypt.desEncryptBase64(s_AccountPhoto));

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AuthGrid.Visibility = Visibility.Collapsed;
                    UIGrid.Visibility = Visibility.Visible;
                    WebviewGrid.Visibility = Visibility.Collapsed;
                }));

                // "Root" is passed as the parent id in the Drive query built by DriveDoWork.
                GetFiles("Root");
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Google Drive GetData", ex.ToString());
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, 
                                                  "/Images/ic_log_fail.png", 
                                                  Win_Elite_App.Resources.Resources.LCloudError);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudPg.TriggerGoogleDriveLogout();
                    Close();
                }));
            }
        }

        /// <summary>
        /// Adds to GoogleDriveCapacity the size of every non-trashed item under the folder ID,
        /// reading pages of up to 1000 and following NextPageToken. An item without a FileSize is
        /// listed again as a parent, so nested folders are summed to any depth. A failure inside a
        /// nested call is handled there, so the outer listing carries on.
        /// </summary>
        public void GetFolderInfo(string ID)
        {
            try
            {
                FilesResource.ListRequest request = GoogleDriveWindow.GDService.DriveService.Files.List();
                string query = string.Format("'{0}' in parents and trashed=false", ID);
                request.Q = query;
                request.MaxResults = 1000;
                Google.Apis.Drive.v2.Data.FileList files = request.Execute();
                // A null Items ends the loop at once; otherwise the loop ends after the page whose
                // NextPageToken is null.
                while (files.Items != null)
                {
                    foreach (var file in files.Items)
                    {
                        if (file.FileSize != null)
                        {
                            var SumSize = GoogleDriveCapacity + file.FileSize.Value;
                            GoogleDriveCapacity = SumSize;
                        }
                        else
                        {
                            GetFolderInfo(file.Id);
                        }
                    }

                    if (files.NextPageToken == null)
                    {
                        break;
                    }

                    request.PageToken = files.NextPageToken;
                    files = request.Execute();
                }
            }
            catch (Exception ex)
            {
                // Called from a worker thread, so the logout and close are queued to the UI, while
                // the message box waits on Invoke before the error is logged.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudPg.TriggerGoogleDriveLogout();
                    LoadingIndicator.IsBusy = false;
                    Close();
                }));

                this.Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation,
                                                  "/Images/ic_log_fail.png",
                                                  Win_Elite_App.Resources.Resources.LCloudError));
                AppLog.LogEX("Google Drive Get Files Sizes", ex.ToString());
            }
        }

        /// <summary>
        /// Each call makes a fresh worker with its own handlers and passes the ID as its argument.
        /// The list is cleared and OK disabled first, and DriveAfterWork re-enables OK when the
        /// worker finishes.
        /// </summary>
        public void GetFiles(string ID)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                FileListView.Items.Clear();
                LoadingIndicator.IsBusy = true;
                OKBtn.IsEnabled = false;
            }));

            backgroundWorkerDrive = new System.ComponentModel.BackgroundWorker();
            backgroundWorkerDrive.DoWork += DriveDoWork;
            backgroundWorkerDrive.RunWorkerCompleted += DriveAfterWork;

            backgroundWorkerDrive.RunWorkerAsync(ID);
        }

        private void FileListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only folder items open; a double click on a file does nothing.
            GoogleFileItem googlefile = (e.OriginalSource as FrameworkElement).DataContext as GoogleFileItem;
            if (googlefile != null
                && googlefile.GFile.MimeType == "application/vnd.google-apps.folder")
            {
                FileListView.Items.Clear();
                GetFiles(googlefile.GFile.Id);
                // Depth goes up by one before the breadcrumb is added, so the new button sits at
                // index i_currentLevel in PathWrapPN.
                i_currentLevel++;
                AddGoogleFoldeButtons(googlefile.GFile.Id, googlefile.GFile.Title, i_currentLevel);
            }
        }

        /// <summary>
        /// Breadcrumb depth of the folder on show: 0 for the root, matching the index of that
        /// folder's button in PathWrapPN.
        /// </summary>
        public int i_currentLevel = 0;

        /// <summary>
        /// Blanks every stored key, so the next CheckAuthStart finds no token and starts a new
        /// sign-in.
        /// </summary>
        public void ResetSettingIni()
        {
            GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.wordEmail, "");
            GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.wordPhoto, "");
            GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdToken, "");
            GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdRefreshToken, "");
            GoogleDriveWindow.RwIni.WriteValue(global_var.GDSection, global_var.gdExpires, "");
            s_AccountMail = "";
        }

        #region Button events
        private void SelectAllCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (SelectAllCheckbox.IsChecked.GetValueOrDefault())
            {
                FileListView.SelectAll();
            }
            else
            {
                FileListView.UnselectAll();
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the header checkbox in step with the selection; an empty list counts as all
            // selected, since 0 equals 0.
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }
            else
            {
                SelectAllCheckbox.IsChecked = false;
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

        /// <summary>
        /// Appends a breadcrumb button for a folder at depth Level after dropping any deeper
        /// buttons. Its click handler captures B_level and ID, so clicking it trims the trail back
        /// to that folder, relists it and restores i_currentLevel.
        /// </summary>
        private void AddGoogleFoldeButtons(string ID, string FolderName, int Level)
        {
            int B_level = Level;

            RemoveSubButton(B_level);

            Button newButton = new Button();
            // The ">" suffix is a display marker; FileSizeAfterWork strips every ">" from the
            // label when building the path.
            newButton.Content = FolderName + ">";
            Style style = Application.Current.TryFindResource("CloudPathBtn") as Style;
            if (style != null)
            {
                newButton.Style = style;
            }
            newButton.Click += (object s, RoutedEventArgs e) =>
            {
                RemoveSubButton(B_level);
                GetFiles(ID);
                i_currentLevel = B_level;
                SelectAllCheckbox.IsChecked = false;
            };
            PathWrapPN.Children.Add(newButton);
        }

        /// <summary>
        /// Removes every breadcrumb after index SubLevel. With buttons [root, A, B, C] and SubLevel
        /// 1, r_from is 2 and totalCount is 3, so index 2 is removed twice, leaving [root, A]. The
        /// indices line up only while every child of PathWrapPN is a Button.
        /// </summary>
        private void RemoveSubButton(int SubLevel)
        {
            int r_from = SubLevel + 1;

            int totalCount = PathWrapPN.Children.OfType<Button>().Count() - 1;
            if (r_from > totalCount)
                return;

            for (int j = r_from; j <= totalCount; j++)
            {
                // Always removes at r_from, because each removal shifts the later children down
                // into that slot.
                PathWrapPN.Children.RemoveAt(r_from);
            }
        }
        #endregion

        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Drops every breadcrumb but the first, then relists the root.
            RemoveSubButton(0);
            i_currentLevel = 0;
            SelectAllCheckbox.IsChecked = false;
            GetFiles("Root");
        }

        private void LeaveNonAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the email leaves the window with no signed-in account; DialogResult is not
            // set here, unlike in CancelBtn_Click.
            s_AccountMail = "";
            Close();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.SelectAll();
        }

        private void UnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            FileListView.UnselectAll();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Sums the selected items into GoogleDriveCapacity. For files, the byte count is parsed
        /// back from the size text shown in the list, while folders are walked through
        /// GetFolderInfo using the sizes reported by the API.
        /// </summary>
        private void GoogleDriveFileSize(System.ComponentModel.DoWorkEventArgs e)
        {
            // The argument is the ListView's SelectedItems collection handed to RunWorkerAsync by
            // OKBtn_Click.
            System.Collections.IList items = (System.Collections.IList)e.Argument;
            GoogleDriveCapacity = 0;

            foreach (var select in items)
            {
                GoogleFileItem gf = select as GoogleFileItem;

                if (gf.GFile.MimeType != "application/vnd.google-apps.folder")
                {
                    Int64 bytes = SizeConverter.GetBytes(gf.sSize);
                    GoogleDriveCapacity += bytes;
                }
                else if (gf != null
                && gf.GFile.MimeType == "application/vnd.google-apps.folder")
                {
                    GetFolderInfo(gf.GFile.Id);
                }
            }
        }
        public string Paths { get; set; }

        /// <summary>
        /// Puts the window in its busy state and sizes the selection on a worker; FileSizeAfterWork
        /// then builds Paths and closes the dialog.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            #region 捲clouds information
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.LoadingIndicator.IsBusy = true;
                this.OKBtn.IsEnabled = false;
            }));

            backgroundWorkerFileSize = new System.ComponentModel.BackgroundWorker();
            backgroundWorkerFileSize.DoWork += FileSizeDoWork;
            backgroundWorkerFileSize.RunWorkerCompleted += FileSizeAfterWork;

            backgroundWorkerFileSize.RunWorkerAsync(FileListView.SelectedItems);
            #endregion
        }

        private System.ComponentModel.BackgroundWorker backgroundWorkerFileSize;

        private void FileSizeDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            GoogleDriveFileSize(e);
            // The double total is cast to Int64 before formatting, dropping any fraction.
            GDCapacity = SizeConverter.GetBytesReadable((Int64)GoogleDriveCapacity);
        }

        /// <summary>
        /// RunWorkerCompleted runs on the thread that started the worker, here the UI thread, so
        /// PathWrapPN can be read directly.
        /// </summary>
        private void FileSizeAfterWork(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.LoadingIndicator.IsBusy = false;
                this.OKBtn.IsEnabled = true;
            }));

            UIElementCollection _uiCollection = PathWrapPN.Children;

            string sPath = "";
            try
            {
                foreach (var _ui in _uiCollection)
                {
                    string s = (_ui as Button).Content as string;
                    // Each breadcrumb label loses its ">" and surrounding spaces and gains a
                    // backslash, so labels "A>" and "B>" give "A\B\".
                    sPath = sPath + s.Replace(">", "").Trim() + "\\";
                }
                // The first 13 characters of the joined trail are dropped; a shorter string makes
                // Substring throw, which the catch below records while the dialog stays open.
                sPath = sPath.Substring(13, sPath.Length - 13);
                // Paths is assigned before DialogResult, so code that reads it once the dialog
                // returns sees the new value.
                Paths = sPath;
                this.DialogResult = true;
                this.Hide();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        private System.ComponentModel.BackgroundWorker backgroundWorkerDrive;

        /// <summary>
        /// Lists the children of the folder id in the worker argument, page by page with up to 1000
        /// per page, and queues one GoogleFileItem per entry onto the UI list. Folders are always
        /// shown; other entries are dropped when their download URL is null or the literal text
        /// "null", or when their size is zero.
        /// </summary>
        private void DriveDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string ID = e.Argument.ToString();

            try
            {
                FilesResource.ListRequest request = GoogleDriveWindow.GDService.DriveService.Files.List();
                string query = string.Format("'{0}' in parents and trashed=false", ID);
                request.Q = query;
                request.MaxResults = 1000;
                Google.Apis.Drive.v2.Data.FileList files = request.Execute();
                while (files.Items != null)
                {
                    foreach (var gf in files.Items)
                    {
                        Uri sUri = null;

                        if (gf.MimeType == "application/vnd.google-apps.folder")
                        {
                            sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select folder.png", UriKind.Relative);
                        }
                        else if (gf.DownloadUrl == "null" || gf.DownloadUrl == null)
                        {
                            continue;
                        }
                        else if (gf.FileSize == 0)
                        {
                            continue;
                        }
                        else
                        {
                            sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select file.png", UriKind.Relative);
                        }

                        string DateStr = string.Empty;
                        // Dates without a value show as empty text; sizes without a value show as
                        // "--".
                        if (gf.ModifiedDate.HasValue)
                        {
                            DateTime GDateTime = gf.ModifiedDate.Value;
                            DateStr = GDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }

                        string GFileSize = string.Empty;
                        if (gf.FileSize.HasValue)
                        {
                            GFileSize = SizeConverter.GetBytesReadable((Int64)gf.FileSize);
                        }
                        else
                        {
                            GFileSize = "--";
                        }

                        // Items are added through the dispatcher because the ListView belongs to
                        // the UI thread; each foreach iteration has its own gf, so each queued add
                        // uses its own entry.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            FileListView.Items.Add(new GoogleFileItem { sFileName = gf.Title, uri_ImgUri = sUri, sSize = GFileSize, sLastModified = DateStr, GFile = gf });
                        }));
                    }

                    if (files.NextPageToken == null)
                    {
                        break;
                    }

                    request.PageToken = files.NextPageToken;
                    files = request.Execute();
                }
            }
            catch (Exception ex)
            {
                // Any listing failure logs the user out and closes the dialog. The message box is
                // shown on the UI thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudPg.TriggerGoogleDriveLogout();
                    LoadingIndicator.IsBusy = false;
                    Close();
                }));

                this.Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation,
                                                  "/Images/ic_log_fail.png",
                                                  Win_Elite_App.Resources.Resources.LCloudError));
                AppLog.LogEX("Google Drive Get Files", ex.ToString());
            }
        }

        /// <summary>
        /// Runs even after DriveDoWork caught a failure, so OK is re-enabled in both cases.
        /// </summary>
        private void DriveAfterWork(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.LoadingIndicator.IsBusy = false;
                this.OKBtn.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Clears the session cookies on close, matching the wipe done at startup; any error here
        /// is ignored.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // 清除 WebView2 的 session 資料
                if (browser != null && browser.CoreWebView2 != null)
                {
                    browser.CoreWebView2.CookieManager.DeleteAllCookies();
                }
            }
            catch { }
        }
    }
}
