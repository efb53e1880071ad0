/*
 * Signs a user in to Google inside a WPF window with an embedded WebView2 browser, then lets them
 * browse Drive folders and report the total size and path of the chosen items.
 * ContinueAuthBtn_Click calls CheckAuthStart, which starts a worker thread running CheckAuth;
 * CheckAuth builds a loopback OAuth request and points the browser at it.
 * Browser_NavigationStarting catches the redirect, checks its state value, and exchanges the code
 * for a token on the thread pool. GetData then builds the Drive and OAuth2 services through
 * CheckData, reads the account e-mail and photo, and closes with DialogResult true. Browsing runs
 * Drive listings on BackgroundWorkers while breadcrumb buttons in PathWrapPN track folder depth.
 * State shared between windows sits in static members: the settings INI, GDService, oauthSerivce,
 * Gtracker and Instance.
 */
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using System.Configuration;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using Win_Elite_App.Resources;
using Win_Elite_App.Pages.Cloud;
using MyStrings = Win_Elite_App.Resources.Resources;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// GoogleBinding.xaml 的互動邏輯
    /// </summary>
    public partial class GoogleBinding : Window
    {
        #region CustomDriveService

        /// <summary>
        /// Settings INI beside the executable, shared by every window. The CustomDriveService
        /// getter reads the encrypted token from it, and ResetSettingIni clears the Google section.
        /// </summary>
        public static RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");

        /// <summary>
        /// Wraps a DriveService so that every read of the DriveService property rebuilds the
        /// service from the token currently stored in the settings file.
        /// </summary>
        public class CustomDriveService
        {

            private DriveService gdService;

            public DriveService DriveService
            {
                // Each get decrypts the stored token and calls CheckData. CheckData assigns a new
                // DriveService through the setter and also replaces oauthSerivce. If CheckData
                // fails, it handles the error itself, so gdService keeps its earlier value, which
                // may be null. That is why both null checks come before the timeout is set.
                get
                {
                    CheckData(TextEncrypt.desDecryptBase64(RwIni.ReadValue(global_var.GDSection, global_var.gdToken)));
                    if (gdService != null && gdService.HttpClient != null)
                    {
                        // This is applied after every rebuild, because CheckData creates a new
                        // DriveService each time and that new client does not carry the one-hour
                        // timeout.
                        gdService.HttpClient.Timeout = TimeSpan.FromHours(1);  //1H
                    }
                    return gdService;
                }
                set { gdService = value; }
            }
        }

        /// <summary>
        /// GetFolderInfo and DriveDoWork reach Drive through this static wrapper, so each listing
        /// call rereads the token from settings.
        /// </summary>
        public static CustomDriveService GDService = new CustomDriveService();

        /// <summary>
        /// This is replaced on every CheckData call; GetData reads Userinfo from it right after
        /// calling CheckData.
        /// </summary>
        public static Oauth2Service oauthSerivce = null;

        #endregion CustomDriveService

        private MainWindow mainWnd;

        /// <summary>
        /// Running byte total for the selected items. GoogleDriveFileSize resets it to 0, it and
        /// the recursive GetFolderInfo add to it on the worker thread, and FileSizeDoWork casts it
        /// to long.
        /// </summary>
        public double GoogleDriveCapacity;
        /// <summary>
        /// Breadcrumb depth, where 0 is the root. A folder double-click increments it and a
        /// breadcrumb click sets it back to that button's level.
        /// </summary>
        public int i_currentLevel = 0;

        /// <summary>
        /// Readable form of GoogleDriveCapacity, set by FileSizeDoWork once the size scan finishes.
        /// </summary>
        public string GDCapacity = "";
        /// <summary>
        /// Filled by GetData from Userinfo; cleared by ResetSettingIni and LeaveNonAuthBtn_Click.
        /// </summary>
        public string s_AccountMail = "";
        public string s_AccountPhoto = "";
        public string GoogleLogonPath = string.Empty;

        /// <summary>
        /// Static, and replaced by every new window the constructor creates.
        /// </summary>
        public static GoogleTracker Gtracker;

        /// <summary>
        /// Created fresh by CheckAuthStart for each attempt; its Token is filled when the code
        /// exchange succeeds.
        /// </summary>
        public OAuthState State { get; set; }
        /// <summary>
        /// singleton
        /// </summary>
        public static GoogleBinding Instance { get; private set; }

        /// <summary>
        /// Clearing Instance here means CheckData's error path, which checks for null, does not
        /// dispatch to a window that has already closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            Instance = null;
        }

        /// <summary>
        /// Built by CheckAuth on the worker thread. While it is null, Browser_NavigationStarting
        /// lets every navigation pass unchanged.
        /// </summary>
        private OAuthRequest oauthRequest;

        /// <summary>
        /// InitializeComponent must run first because the browser control comes from XAML. The
        /// navigation handlers are attached before WebView2 starts, so the first navigation is
        /// already watched.
        /// </summary>
        public GoogleBinding()
        {
            InitializeComponent();
            WebBrowserHelper.FixBrowserVersion();
            Instance = this;

            Gtracker = new GoogleTracker("UA-00000000-0");

            browser.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(Browser_NavigationStarting);
            browser.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(Browser_NavigationCompleted);

            // WebView2 setup is not awaited; InitializeWebView2Async catches and logs its own
            // failures, so the constructor returns at once.
            _ = InitializeWebView2Async();
        }

        private async Task InitializeWebView2Async()
        {
            try
            {
                // 設定 UserDataFolder 為 Galvonia\Elite\WebView2Data\GoogleLock
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A dedicated WebView2 user-data folder under the local application data directory
                // keeps this sign-in profile apart from other WebView2 data.
                string userDataFolder = System.IO.Path.Combine(localAppData, "Galvonia", "Elite", "WebView2Data", "GoogleLock");

                if (!System.IO.Directory.Exists(userDataFolder))
                {
                    System.IO.Directory.CreateDirectory(userDataFolder);
                }

                // The environment has to be created with the user-data folder before
                // EnsureCoreWebView2Async; browser.CoreWebView2 stays null until that call
                // completes.
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
                await browser.EnsureCoreWebView2Async(env);

                // Cookies are cleared on start-up (and again in Window_Closed), so a Google
                // session left in this profile is not reused.
                browser.CoreWebView2.CookieManager.DeleteAllCookies();
            }
            catch (Exception ex)
            {
                AppLog.LogEX("GoogleBinding WebView2 Init", ex.ToString());
            }
        }

        /// <summary>
        /// Keeps the window centred on its old centre when its size changes. For example, if the
        /// height grows from 400 to 600, Top changes by (400 − 600) / 2 = −100, so the window grows
        /// equally upward and downward.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (sizeInfo.HeightChanged)
            {
                Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
            }
            if (sizeInfo.WidthChanged)
            {
                Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
            }
        }

        /// <summary>
        /// Returns at once. CheckAuth runs on a new thread, and each attempt gets a fresh
        /// OAuthState.
        /// </summary>
        public void CheckAuthStart()
        {
            State = new OAuthState();

            //啟動進行 WebAuth
            Thread thread = new Thread(new ThreadStart(CheckAuth));
            thread.Start();
        }

        /// <summary>
        /// Runs for every navigation but acts only on those that begin with the redirect URI. It
        /// cancels that navigation, checks the query, and exchanges the code off the UI thread. All
        /// other navigations continue normally.
        /// </summary>
        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // A case-insensitive prefix match, so the redirect still matches when a query
                // string follows it.
                if (oauthRequest != null && e.Uri.StartsWith(oauthRequest.RedirectUri, StringComparison.InvariantCultureIgnoreCase))
                {
                    // we need to ignore the navigation to the local url (redirect uri)
                    e.Cancel = true;

                    this.Dispatcher.Invoke(() =>
                    {
                        // stop showing the browser as we already authorize the user and token available
                        this.browser.Visibility = Visibility.Hidden;
                        this.BusyIndicator.IsBusy = true;
                    });

                    // and parse the request and check if we have got the auth token
                    Uri requestUri = new Uri(e.Uri);

                    // ParseQueryString decodes the query values; a key that is absent yields null.
                    var urlEncodeValue = HttpUtility.ParseQueryString(requestUri.Query);

                    // check for any error happens during the auth
                    var error = urlEncodeValue["error"];

                    // check for the auth value from the request
                    var gotAuthValue = urlEncodeValue["state"];
                    var code = urlEncodeValue["code"];

                    // The returned state must equal the value generated for this request, and a
                    // missing state also fails. When only the state is wrong, error is null and
                    // the tracked label is just "DiskLock-".
                    if (error != null || gotAuthValue != oauthRequest.State)
                    {
                        // some error happens, cancel this process
                        this.Dispatcher.Invoke(() =>
                        {
                            this.BusyIndicator.IsBusy = false;
                            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "DiskLock-" + error, null);
                            AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Fail + ": " + error);
                            MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                            // Raising the click runs LeaveNonAuthBtn_Click, which clears
                            // s_AccountMail and closes the window.
                            this.LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        });
                        return;
                    }

                    // ExchangeCodeForAccessToken is a synchronous call, so it runs on the thread
                    // pool and the navigation handler returns at once.
                    Task.Run(() =>
                    {
                        try
                        {
                            Instance.State.Token = Instance.oauthRequest.ExchangeCodeForAccessToken(code);
                            // GetData runs on the UI thread, so the Dispatcher.Invoke calls inside
                            // it run inline there.
                            this.Dispatcher.Invoke(() =>
                            {
                                // notify the user that the authorization is done.
                                Instance.GetData(Instance.State.Token.AccessToken);
                            });
                        }
                        catch (Exception ex)
                        {
                            // The exchange failed, so there is no token: the indicator is cleared
                            // and the window leaves through the same button as a refused sign-in.
                            AppLog.LogEX("WebView2 Auth", ex.ToString());
                            this.Dispatcher.Invoke(() =>
                            {
                                BusyIndicator.IsBusy = false;
                                MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                                this.LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                            });
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing the redirect ends the same way as a refused sign-in.
                AppLog.LogEX("NavigationStarting_Fail,", ex.ToString());
                this.Dispatcher.Invoke(() =>
                {
                    this.BusyIndicator.IsBusy = false;
                    MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                    this.LeaveNonAuthBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
            }
        }

        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Cancelled navigations are ignored, which includes the redirect this window cancels
            // itself, so a successful sign-in raises no error here.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                return;

            // Every failure clears the busy indicator and is tracked and logged. Only
            // name-resolution, aborted and disconnected errors also show the check-your-connection
            // message.
            if (!e.IsSuccess)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.BusyIndicator.IsBusy = false;
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.HostNameNotResolved ||
                        e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted ||
                        e.WebErrorStatus == CoreWebView2WebErrorStatus.Disconnected)
                    {
                        MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_info.png", MyStrings.MSG_PleaseCheckInternetConnection);
                    }
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "DiskLock-" + e.WebErrorStatus.ToString(), null);
                    AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Fail + " - " + e.WebErrorStatus.ToString());
                });
            }
        }

        /// <summary>
        /// Turns the busy indicator on while the browser is on Google's cookie-check page; nothing
        /// in this handler turns it off again.
        /// </summary>
        private void Browser_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (browser.Source.ToString().StartsWith("https://accounts.google.com/CheckCookie", StringComparison.InvariantCultureIgnoreCase))
            {
                // not sure what is it, but for now, just treat as still loading.
                this.BusyIndicator.IsBusy = true;
            }
        }

        /// <summary>
        /// Builds a credential from the access token alone, with no refresh token, and a
        /// 3600-second lifetime counted from this call. The client id and secret come from the
        /// application config. Both GDService.DriveService and oauthSerivce are replaced. On
        /// failure, it logs and shows the dialog on the calling thread; if a window is open, it
        /// logs out of Drive and closes that window through its dispatcher.
        /// </summary>
        protected static void CheckData(string userToken)
        {
            try
            {
                TokenResponse Tresponse = new TokenResponse
                {
                    AccessToken = userToken,
                    ExpiresInSeconds = 3600,
                    Issued = DateTime.Now
                };

                var ClientId = ConfigurationManager.AppSettings["GoogleClientId"];
                var ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"];

                UserCredential credential = new UserCredential(new GoogleAuthorizationCodeFlow(
                    new GoogleAuthorizationCodeFlow.Initializer
                    {
                        ClientSecrets = new ClientSecrets
                        {
                            ClientId = ClientId,
                            ClientSecret = ClientSecret
                        }
                    }), Environment.UserName, Tresponse);

                // This assignment uses the setter, so it does not re-enter the getter that may
                // have called CheckData.
                GDService.DriveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia"
                });

                oauthSerivce = new Oauth2Service(new Google.Apis.Services.BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "GarnoVia"
                });
            }
            catch (Exception e)
            {
                AppLog.LogEX("Google Drive CheckData", e.ToString());
                MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);

                if (Instance != null)
                {
                    Instance.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CloudPg.TriggerGoogleDriveLogout();
                        Instance.Close();
                    }));
                }
            }
        }

        /// <summary>
        /// Called on the UI thread after the token exchange. On success it sets DialogResult to
        /// true; on any failure, including the Userinfo call, it logs out of Drive and closes
        /// without setting DialogResult.
        /// </summary>
        private void GetData(string userToken)
        {
            try
            {
                CheckData(userToken);

                var userinfoRequest = oauthSerivce.Userinfo.Get();
                var userInfo = userinfoRequest.Execute();

                s_AccountMail = userInfo.Email;
                s_AccountPhoto = userInfo.Picture;

                this.Dispatcher.Invoke(() =>
                {
                    this.BusyIndicator.IsBusy = false;
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Finish, null, null);
                    AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Finish);
                    this.DialogResult = true;
                    Close();
                });
            }
            catch (Exception e)
            {
                AppLog.LogEX("Google Drive GetData", e.ToString());

                this.Dispatcher.Invoke(() =>
                {
                    MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                    CloudPg.TriggerGoogleDriveLogout();
                    Close();
                });
            }
        }

        /// <summary>
        /// Runs on a worker thread started by CheckAuthStart. Building the loopback request happens
        /// there; the browser updates and the error dialog are dispatched to the UI thread.
        /// </summary>
        private async void CheckAuth()
        {
            try
            {
                string[] scope = { Oauth2Service.Scope.UserinfoProfile, Oauth2Service.Scope.UserinfoEmail };
                // Only the profile and e-mail scopes are requested; the redirect URI and expected
                // state come back inside oauthRequest.
                oauthRequest = OAuthRequest.BuildLoopbackRequest(scope);

                //trigered from thread, so must call dispatcher.begininvoke for UI modification
                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If BuildLoopbackRequest returns null, the busy indicator stays on and the
                    // browser is not sent anywhere.
                    if (oauthRequest != null)
                    {
                        // hide the busy indicator and show the browser
                        this.BusyIndicator.IsBusy = false;
                        this.browser.Visibility = Visibility.Visible;
                        // Setting Source starts the navigation whose redirect
                        // Browser_NavigationStarting later intercepts.
                        browser.Source = new Uri(oauthRequest.AuthorizationRequestUri);
                    }
                }));
            }
            catch (Exception e)
            {
                AppLog.LogEX("Google Drive CheckAuth", e.ToString());

                // The dialog is a window, so it is shown from the UI thread, not this worker.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                    CloudPg.TriggerGoogleDriveLogout();
                    Close();
                }));
            }
        }

        /// <summary>
        /// Recursively adds the size of every non-trashed child of folder ID to
        /// GoogleDriveCapacity. It runs on the size BackgroundWorker through GoogleDriveFileSize.
        /// Items with a FileSize are added; items without one are scanned as folders. After each
        /// recursive call it checks sizeScanFailed, so one failure unwinds every level. The catch
        /// logs out, closes the window, sets the flag and shows the dialog.
        /// </summary>
        public void GetFolderInfo(string ID)
        {
            try
            {
                var List = GDService.DriveService.Files.List();
                // The ID is placed in quotes inside the query; for ID "abc" the query becomes
                // "'abc' in parents and trashed=false".
                var stringQ = string.Format("'{0}' in parents and trashed=false", ID);

                List.Q = stringQ;
                List.MaxResults = 1000;

                var Files = List.Execute();

                //Folder Info ScanNow!~~~
                Files.Items.ToList().Where(x => x.Parents == null).ToList();

                // Reads pages of up to 1000 items until a page has no Items or no NextPageToken.
                while (Files.Items != null)
                {
                    foreach (var file in Files.Items)
                    {
                        if (file.FileSize != null)
                        {
                            GoogleDriveCapacity += (long)file.FileSize;
                        }
                        else
                        {
                            // it's a google folder/document
                            GetFolderInfo(file.Id);
                            if (sizeScanFailed)
                                return;
                        }
                    }

                    // The same request object is reused with PageToken set, so the query and page
                    // size carry over to the next page.
                    if (Files.NextPageToken != null)
                    {
                        List.PageToken = Files.NextPageToken;
                        Files = List.Execute();
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // trigger google drive logout directly.
                    CloudPg.TriggerGoogleDriveLogout();
                    LoadingIndicator.IsBusy = false;
                    Close();
                }));
                sizeScanFailed = true;
                MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                AppLog.LogEX("Google Drive Get Files Sizes", ex.ToString());
            }
        }

        /// <summary>
        /// Clears the list and shows the loading indicator asynchronously, then lists folder ID on
        /// a new BackgroundWorker. DriveDoWork adds the items and DriveAfterWork hides the
        /// indicator. Each call replaces backgroundWorkerDrive.
        /// </summary>
        public void GetFiles(string ID)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                FileListView.Items.Clear();
                LoadingIndicator.IsBusy = true;
            }));

            //void GetFiles with BackWall - Loading.....

            backgroundWorkerDrive = new BackgroundWorker();
            backgroundWorkerDrive.DoWork += DriveDoWork;
            backgroundWorkerDrive.RunWorkerCompleted += DriveAfterWork;
            backgroundWorkerDrive.RunWorkerAsync(ID);
        }

        private void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is used; a click outside any item yields null and
            // does nothing.
            GoogleFileItem gdd = ((FrameworkElement)e.OriginalSource).DataContext as GoogleFileItem;
            if (gdd != null && gdd.GFile.MimeType == "application/vnd.google-apps.folder")
            {
                FileListView.Items.Clear();
                GetFiles(gdd.GFile.Id);

                // The level is incremented before the button is added, so the new breadcrumb sits
                // at index i_currentLevel.
                i_currentLevel += 1;
                AddGoogleFoldeButtons(gdd.GFile.Id, gdd.GFile.Title, i_currentLevel);
            }
        }

        /// <summary>
        /// Clears the five Google keys in settings and the cached e-mail; s_AccountPhoto and the
        /// static services are left untouched.
        /// </summary>
        public void ResetSettingIni()
        {
            RwIni.WriteValue(global_var.GDSection, global_var.wordEmail, "");
            RwIni.WriteValue(global_var.GDSection, global_var.wordPhoto, "");
            RwIni.WriteValue(global_var.GDSection, global_var.gdToken, "");
            RwIni.WriteValue(global_var.GDSection, global_var.gdRefreshToken, "");
            RwIni.WriteValue(global_var.GDSection, global_var.gdExpires, "");

            s_AccountMail = String.Empty;
        }

        private void SelectAllCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (SelectAllCheckbox.IsChecked == true)
                FileListView.SelectAll();
            else
                FileListView.UnselectAll();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The box is checked only when every item is selected; an empty list also counts,
            // because 0 equals 0.
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
                SelectAllCheckbox.IsChecked = true;
            else
                SelectAllCheckbox.IsChecked = false;
        }

        private void FileItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
                SelectAllCheckbox.IsChecked = true;
            else
                SelectAllCheckbox.IsChecked = false;
        }

        /// <summary>
        /// Google Path Part
        /// </summary>
        private void AddGoogleFoldeButtons(string ID, string FolderName, int Level)
        {
            // The click handler captures B_level, so the button returns the view to this depth
            // even after i_currentLevel has changed.
            var B_level = Level;

            // Drops any buttons deeper than Level before appending, so the new button lands at
            // index Level.
            RemoveSubButton(B_level);

            Button b_btn = new Button();
            b_btn.Content = FolderName + ">";
            b_btn.Style = Application.Current.FindResource("CloudPathBtn") as Style;
            b_btn.Click += new RoutedEventHandler((object s, RoutedEventArgs e) =>
            {
                RemoveSubButton(B_level);
                GetFiles(ID);
                i_currentLevel = B_level;
                SelectAllCheckbox.IsChecked = false;
            });
            PathWrapPN.Children.Add(b_btn);
        }

        /// <summary>
        /// Removes every button after index SubLevel. For example, with four buttons (levels 0–3)
        /// and SubLevel 1: StartLevel is 2, CurrentLevel is 3, and the loop removes index 2 twice,
        /// leaving two buttons. The count looks only at Button children while RemoveAt uses child
        /// indexes, so the two agree only when every child of PathWrapPN is a Button.
        /// </summary>
        private void RemoveSubButton(int SubLevel)
        {
            var StartLevel = SubLevel + 1;
            var CurrentLevel = (from b in PathWrapPN.Children.OfType<Button>() select b).Count() - 1;

            if (StartLevel > CurrentLevel)
                return;

            for (int i = StartLevel; i <= CurrentLevel; i++)
                PathWrapPN.Children.RemoveAt(StartLevel);
        }

        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Keeps only the button at index 0 before listing the top folder.
            RemoveSubButton(0);
            i_currentLevel = 0;
            SelectAllCheckbox.IsChecked = false;
            GetFiles("Root");
        }

        /// <summary>
        /// Leaves without setting DialogResult and clears the e-mail.
        /// </summary>
        private void LeaveNonAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            s_AccountMail = string.Empty;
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
            // DialogResult false reports the selection as cancelled.
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// The argument is the SelectedItems list passed by OKBtn_Click. The total and the failure
        /// flag are reset first. A file's size is parsed back from its display string sSize, so its
        /// precision is that of the readable text. Folders are summed by GetFolderInfo. The loop
        /// stops as soon as a folder scan fails.
        /// </summary>
        private void GoogleDriveFileSize(DoWorkEventArgs e)
        {
            IList selectedItems = (IList)e.Argument;

            GoogleDriveCapacity = 0;
            sizeScanFailed = false;

            foreach (dynamic item in selectedItems)
            {
                if (sizeScanFailed)
                    break;
                GoogleFileItem fileItem = item as GoogleFileItem;

                if (fileItem.GFile.MimeType != "application/vnd.google-apps.folder")
                {
                    long tempGoogleFileSize;
                    tempGoogleFileSize = SizeConverter.GetBytes(item.sSize);
                    GoogleDriveCapacity += tempGoogleFileSize;
                } //It's Folder, so we must to get Folder-files size.
                else if (fileItem != null && fileItem.GFile.MimeType == "application/vnd.google-apps.folder")
                {
                    GetFolderInfo(fileItem.GFile.Id);
                }
            }
        }

        /// <summary>
        /// Set by FileSizeAfterWork from the breadcrumb buttons.
        /// </summary>
        public string Paths { get; set; }

        /// <summary>
        /// Sums the selected items' sizes on a BackgroundWorker; FileSizeAfterWork then builds
        /// Paths from the breadcrumbs.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingIndicator.IsBusy = true;
            }));

            backgroundWorkerFileSize = new BackgroundWorker();
            backgroundWorkerFileSize.DoWork += FileSizeDoWork;
            backgroundWorkerFileSize.RunWorkerCompleted += FileSizeAfterWork;
            backgroundWorkerFileSize.RunWorkerAsync(FileListView.SelectedItems);
        }

        private void FileSizeDoWork(object sender, DoWorkEventArgs e)
        {
            GoogleDriveFileSize(e);
            // The double total is truncated to long before it is made readable.
            GDCapacity = SizeConverter.GetBytesReadable((long)GoogleDriveCapacity);
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the UI thread. It
        /// returns early after a failed scan, because GetFolderInfo has already closed the window.
        /// </summary>
        private void FileSizeAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingIndicator.IsBusy = false;
            }));

            if (sizeScanFailed)
                return;

            UIElementCollection buttons = PathWrapPN.Children;

            string DrivePath = "";

            for (var i = 0; i < buttons.Count; i++)
            {
                string buttonTag = (buttons[i] as Button).Content as string;
                // Each breadcrumb's text loses its ">", is trimmed, and gets a backslash appended;
                // for example, buttons "A>" and "B>" give "A\B\".
                DrivePath += buttonTag.Replace(">", "").Trim() + "\\";
            }

            // The first 13 characters are removed, so the joined path must be at least 13
            // characters long or Substring throws.
            DrivePath = DrivePath.Substring(13, DrivePath.Length - 13);

            Paths = DrivePath;

            DialogResult = true;
            Hide();
        }

        /// <summary>
        /// Lists the children of the folder whose id is the worker argument, page by page. Folders
        /// get the folder icon. Other items are skipped when they have no DownloadUrl. Each kept
        /// item is posted to FileListView one at a time with BeginInvoke, so items appear while
        /// paging continues.
        /// </summary>
        private void DriveDoWork(object sender, DoWorkEventArgs e)
        {
            string myID = e.Argument.ToString();

            try
            {
                var List = GDService.DriveService.Files.List();
                var stringQ = string.Format("'{0}' in parents and trashed=false", myID);

                List.Q = stringQ;
                List.MaxResults = 1000;

                var Files = List.Execute();

                //File Info ScanNow!~~~
                Files.Items.ToList().Where(x => x.Parents == null).ToList();

                while (Files.Items != null)
                {
                    foreach (var GFile in Files.Items)
                    {
                        Uri sUri = null;

                        if (GFile.MimeType == "application/vnd.google-apps.folder")
                        {
                            sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select folder.png", UriKind.Relative);
                        }
                        else //Set Other Mode
                        {
                            // DownloadUrl is compared both with null and with the literal text
                            // "null".
                            if (GFile.DownloadUrl == "null" || GFile.DownloadUrl == null) //We Can't Send File After Lock
                                continue;
                            else
                                sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select file.png", UriKind.Relative);
                        }

                        string DateStr = String.Empty;

                        if (GFile.ModifiedDate != null)
                        {
                            var Date = (DateTime)GFile.ModifiedDate;

                            // 24-hour, sortable format; the date stays empty when ModifiedDate is
                            // missing.
                            DateStr = Date.ToString("yyyy-MM-dd HH:mm:ss");
                        }

                        string GFileSize = String.Empty;

                        if (GFile.FileSize != null)
                        {
                            GFileSize = SizeConverter.GetBytesReadable((long)GFile.FileSize);
                        }
                        else
                        {
                            // "--" marks items with no FileSize, such as folders.
                            GFileSize = "--";
                        }

                        // Each lambda captures its own GFile, because a C# foreach variable is
                        // fresh on each iteration.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            FileListView.Items.Add(new GoogleFileItem()
                            {
                                sFileName = GFile.Title,
                                uri_ImgUri = sUri,
                                sSize = GFileSize,
                                sLastModified = DateStr,
                                GFile = GFile
                            });
                        }));
                    }

                    if (Files.NextPageToken != null)
                    {
                        List.PageToken = Files.NextPageToken;
                        Files = List.Execute();
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                // trigger google drive logout directly.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudPg.TriggerGoogleDriveLogout();
                    LoadingIndicator.IsBusy = false;
                    Close();
                }));
                // The logout and close are queued on the UI thread, while the dialog opens from
                // this worker thread.
                MessageDialog.MessageDialogwithOK(MyStrings.LInformation, "/Images/ic_log_fail.png", MyStrings.LCloudError);
                AppLog.LogEX("Google Drive Get Files", ex.ToString());
            }
        }

        private void DriveAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after both success and failure, so the indicator is always cleared.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingIndicator.IsBusy = false;
            }));
        }

        private BackgroundWorker backgroundWorkerFileSize;
        private BackgroundWorker backgroundWorkerDrive;
        /// <summary>
        /// Written on the size worker thread, and read by FileSizeAfterWork only after that worker
        /// has completed.
        /// </summary>
        private bool sizeScanFailed;

        /// <summary>
        /// Clears the sign-in cookies from the profile folder when the window closes; any exception
        /// here is ignored.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (browser != null && browser.CoreWebView2 != null)
                {
                    browser.CoreWebView2.CookieManager.DeleteAllCookies();
                }
            }
            catch { }
        }
        /// <summary>
        /// Hides the message, shows the browser behind the busy indicator, and starts sign-in;
        /// CheckAuth clears the indicator once the request is ready.
        /// </summary>
        private void ContinueAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            this.GoogleBindMessage.Visibility = Visibility.Collapsed;
            this.ContinueAuthBtn.Visibility = Visibility.Collapsed;
            this.browser.Visibility = Visibility.Visible;
            this.BusyIndicator.IsBusy = true;

            CheckAuthStart();          
        }
    }
}
