/*
 * A WPF dialog that lets the user browse a OneDrive drive through Microsoft Graph, select files
 * and folders, and then add up their total byte size and hand back the folder path shown in the
 * breadcrumb. CheckAuthStart gets the Graph client, and GetData shows the browsing grid and loads
 * the root. Each folder load fetches the item with its children expanded, then passes it to a
 * BackgroundWorker that walks the child pages and posts one list row per item to the UI thread.
 * Double-clicking a folder loads it and adds a breadcrumb button for its level, and clicking a
 * breadcrumb reloads that level. OK starts a second worker that sums the sizes into the shared
 * OneDriveCapacity field, after which FileSizeAfterWork builds Paths from the breadcrumb texts and
 * sets DialogResult to true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Graph;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Win_Elite_App.Pages.Cloud;

namespace Win_Elite_App.Pages.Cloud
{
    public partial class OneDriveWindow : Window
    {
        /// <summary>
        /// A new worker is created and stored here on every folder load and every OK click, so the
        /// field only refers to the latest one.
        /// </summary>
        private BackgroundWorker backgroundWorkerOneDrive;
        private BackgroundWorker backgroundWorkerFileSize;
        /// <summary>
        /// The folder most recently loaded by LoadFolderFromPath; GetFolderInfo uses its own local
        /// instead.
        /// </summary>
        private DriveItem folder;
        public GraphServiceClient graphClient { get; set; }
        public ClientType clientType { get; set; }
        public string Paths { get; set; }
        /// <summary>
        /// Depth of the folder on screen, 0 for the root; it matches the index of that folder's
        /// breadcrumb button in PathWrapPN.
        /// </summary>
        public int i_currentLevel;
        
        public string s_AccountMail = "";
        public string s_AccountPhoto = "";
        /// <summary>
        /// Running byte total for the selection. OneDriveFileSize resets it to 0, and it is added
        /// to from the size worker's thread, including through the GetFolderInfo recursion.
        /// </summary>
        public double OneDriveCapacity;
        /// <summary>
        /// Set only by HandleFolderInfoError and not cleared anywhere here; once true,
        /// FileSizeAfterWork returns before building Paths.
        /// </summary>
        private bool sizeScanFailed;
        /// <summary>
        /// Human-readable form of OneDriveCapacity, set at the end of FileSizeDoWork.
        /// </summary>
        public string ODCapacity = "";
        /// <summary>
        /// Static, so every window shares this one reader on Setting.ini in the application folder.
        /// </summary>
        public static RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public OneDriveWindow()
        {
            InitializeComponent();
            // The task is not awaited, so the constructor returns before WebView2 is ready;
            // failures are logged inside the method instead.
            InitializeWebView2Async();           
        }

        private async Task InitializeWebView2Async()
        {
            try
            {
                string userDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A dedicated WebView2 profile folder under the user's local application data; it
                // is created before the environment is built on it.
                string WEB_APP_USER_DATA_FOLDER = Path.Combine(userDataFolder, "Fabrikam", "Elite", "WebView2Data", "OneDrive");


                if (!System.IO.Directory.Exists(WEB_APP_USER_DATA_FOLDER))
                {
                    System.IO.Directory.CreateDirectory(WEB_APP_USER_DATA_FOLDER);
                }

                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, WEB_APP_USER_DATA_FOLDER, null);
                await browser.EnsureCoreWebView2Async(env);
                // Cookies in this profile are cleared here right after start-up, and again in
                // Window_Closed.
                browser.CoreWebView2.CookieManager.DeleteAllCookies();

            }
            catch(Exception ex)
            {
                AppLog.LogEX("OneDrive WebView2 Init", ex.ToString());
            }

        }

        /// <summary>
        /// If GetAuthenticatedClient throws a ServiceException, the error is shown and graphClient
        /// keeps its previous value; GetData still runs, and LoadFolderFromPath returns at once if
        /// the client is null.
        /// </summary>
        public async Task CheckAuthStart()
        {
            try
            {
                graphClient = AuthenticationHelper.GetAuthenticatedClient();
            }
            catch (ServiceException e)
            {
                PresentServiceException(e);
            }
            await GetData();
        }

        
        private async Task GetData()
        {
            // The authentication and WebView grids are hidden and the file browser is shown before
            // the root is requested.
            AuthGrid.Visibility = Visibility.Hidden;
            UIGrid.Visibility = Visibility.Visible;
            WebviewGrid.Visibility = Visibility.Hidden;
            try
            {                
                await LoadFolderFromPath("Root");
            }
            catch (ServiceException e)
            {

                PresentServiceException(e);
                graphClient = null;
            }       
        }

        /// <summary>
        /// ID is either the literal "Root" or a Graph item id. The list is cleared, the busy
        /// indicator is turned on and OK is disabled; OneDriveAfterWork restores the indicator and
        /// button once the listing worker finishes.
        /// </summary>
        private async Task LoadFolderFromPath(string ID)
        {
            if (graphClient == null)
            {
                return;
            }
            FileListView.Items.Clear();
            LoadingIndicator.IsBusy = true;
            OKBtn.IsEnabled = false;

            try
            {
                // Consumer accounts also expand the thumbnails of each child; Business accounts
                // expand thumbnails and children of the folder only.
                string Expand = "thumbnails,children";
                if (clientType == ClientType.Consumer)
                {
                    Expand = "thumbnails,children($expand=thumbnails)";
                }
                if (ID == "Root")
                {
                    folder = await graphClient.Drive.Root.Request().Expand(Expand).GetAsync();
                }
                else
                {
                    folder = await graphClient.Drive.Items[ID].Request().Expand(Expand).GetAsync();
                }
                
                // This only starts the worker, so the method completes before any rows appear.
                ProcessFolder(folder);

            }
            catch (Exception exception)
            {
                PresentServiceException(exception);
                // The listing worker never starts, so its completion does not clear these.
                LoadingIndicator.IsBusy = false;
                OKBtn.IsEnabled = true;
            }
        }



        private void ProcessFolder(DriveItem folder)
        {
            backgroundWorkerOneDrive = new BackgroundWorker();
            backgroundWorkerOneDrive.DoWork += OneDriveDoWork;
            backgroundWorkerOneDrive.RunWorkerCompleted += OneDriveAfterWork;
            backgroundWorkerOneDrive.RunWorkerAsync(argument: folder);
        }
        /// <summary>
        /// Runs on the worker thread. It lists the page that came with the expanded Children, then
        /// follows NextPageRequest synchronously through .Result. A null Children page throws
        /// inside the try and takes the same sign-out path as a failed request.
        /// </summary>
        private void OneDriveDoWork(object sender, DoWorkEventArgs e)
        {            
            DriveItem folder = e.Argument as DriveItem;
            try
            {
                if (folder != null)
                {
                    AddFileListView(folder.Children);
                    
                    IDriveItemChildrenCollectionPage nextPage = folder.Children;
                    while (nextPage.NextPageRequest != null)
                    {
                        nextPage = nextPage.NextPageRequest.GetAsync().Result;
                        AddFileListView(nextPage);
                    }
                }
            }
            catch (Exception)
            {
                // The sign-out and close are queued on the UI thread, then the error dialog is
                // shown there with Invoke, which blocks this worker until it returns.
                this.Dispatcher.BeginInvoke(new Action(
                    delegate ()
                    {
                        AuthenticationHelper.SignOut();
                        LoadingIndicator.IsBusy = false;
                        this.Close();
                    }));
                this.Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError));
                
            }               
        }
        /// <summary>
        /// Display values are built on the calling thread and one row per item is queued to the UI
        /// with BeginInvoke. Folders are always listed; a file is skipped when its AdditionalData
        /// has no download URL.
        /// </summary>
        public void AddFileListView(IDriveItemChildrenCollectionPage DriveTarget)
        {
            foreach (var item in DriveTarget.CurrentPage)
            {
                // A per-iteration copy that the queued delegate captures as the row's DriveItem.
                var SignFolder = item;
                Uri sUri = null;
                if (item.Folder!= null)
                {   
                    sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select folder.png", UriKind.Relative);
                }
                else
                {
                    sUri = new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_select file.png", UriKind.Relative);
                    object downloadUrl;
                    item.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out downloadUrl);

                    if (downloadUrl == null)
                    {
                        continue;
                    }
                }
                string DateStr = string.Empty;
                if (item.LastModifiedDateTime.HasValue)
                {
                    DateTimeOffset lastModifiedDateTime = item.LastModifiedDateTime.Value;
                    // Converted to local time and formatted as year-month-day with a 24-hour time.
                    DateStr = lastModifiedDateTime.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }

                string OFileSize = string.Empty;
                if(item.Size.HasValue)
                {
                    // Items without a Size show "--". For a selected file, OneDriveFileSize later
                    // reads the size back from this display string.
                    OFileSize = SizeConverter.GetBytesReadable(item.Size.Value);
                }
                else
                {
                    OFileSize = "--";
                }
                this.Dispatcher.BeginInvoke(new Action(
                    delegate ()
                    {
                        FileListView.Items.Add(new OneDriveFileItem()
                        {

                            sFileName = item.Name,
                            uri_ImgUri = sUri,
                            sSize = OFileSize,
                            sLastModified = DateStr,
                            OFile = SignFolder
                        });
                    }));                 

            }

        }

        /// <summary>
        /// RunWorkerCompleted also fires after DoWork throws, so the busy state is always cleared
        /// here.
        /// </summary>
        private void OneDriveAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate ()
                {
                    LoadingIndicator.IsBusy = false;
                    OKBtn.IsEnabled = true;
                }));
        }

        /// <summary>
        /// Returns to the root: all breadcrumb buttons after the first are removed, the level is
        /// reset to 0 and select-all is unticked. The load is not awaited.
        /// </summary>
        private void RootDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            RemoveSubButton(0);
            i_currentLevel = 0;
            SelectAllCheckbox.IsChecked = false;
            LoadFolderFromPath("Root");
        }

        /// <summary>
        /// Keeps the first SubLevel + 1 children and removes the rest by repeatedly removing at
        /// startNumber. Example: with 4 buttons, count is 3; for SubLevel 1, startNumber is 2, and
        /// the loop runs for i = 2 and 3, leaving 2 buttons. The index arithmetic assumes every
        /// child of PathWrapPN is a Button.
        /// </summary>
        private void RemoveSubButton(int SubLevel)
        {
            int startNumber = SubLevel + 1;
            int count = PathWrapPN.Children.OfType<Button>().Count() - 1;
            if(startNumber> count)
            {
                return;
            }
            for (int i=startNumber;i<= count; i++)
            {
                PathWrapPN.Children.RemoveAt(startNumber);
            }
        }


        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate ()
                {
                    LoadingIndicator.IsBusy = true;
                    OKBtn.IsEnabled = false;
                }));
            // The worker receives the list's live SelectedItems collection as its argument.
            backgroundWorkerFileSize = new BackgroundWorker();
            backgroundWorkerFileSize.DoWork += FileSizeDoWork;
            backgroundWorkerFileSize.RunWorkerCompleted += FileSizeAfterWork;
            backgroundWorkerFileSize.RunWorkerAsync(argument: FileListView.SelectedItems);                      
        }


        private void FileSizeDoWork(object sender, DoWorkEventArgs e)
        {
            OneDriveFileSize(e);
            // Formatted only after the whole selection, including nested folders, has been summed.
            ODCapacity = SizeConverter.GetBytesReadable((long)(OneDriveCapacity));
        }

        /// <summary>
        /// A file's size comes from its row's display string through SizeConverter.GetBytes, not
        /// from OFile.Size. For a folder, the worker blocks on GetFolderInfo, which adds directly
        /// into OneDriveCapacity; its return value is discarded.
        /// </summary>
        private void OneDriveFileSize(DoWorkEventArgs e)
        {
            IList items = e.Argument as IList;
            OneDriveCapacity = 0;
            foreach (dynamic item in items)
            {
                OneDriveFileItem fileItem = item as OneDriveFileItem;
                if (fileItem.OFile.Folder == null)
                {
                    long i = SizeConverter.GetBytes(item.sSize);
                    OneDriveCapacity += i;
                }
                else if (fileItem != null && (fileItem.OFile.Folder != null))
                {
                     _ = GetFolderInfo(fileItem.OFile.Id).Result;
                }
            }
        }

        /// <summary>
        /// Fetches the folder with its children and walks every page. A child that has a Size is
        /// added as is; a child without one is descended into. The returned value is the running
        /// OneDriveCapacity, not this folder's own total. Any exception goes to
        /// HandleFolderInfoError.
        /// </summary>
        public async Task<double> GetFolderInfo(string ID)
        {
            try
            {
                string Expand = "thumbnails,children";
                if (clientType == ClientType.Consumer)
                {
                    Expand = "thumbnails,children($expand=thumbnails)";
                }
                // A local, so the recursion below into child folders does not change the folder
                // whose pages this call goes on reading.
                DriveItem folder = await graphClient.Drive.Items[ID].Request().Expand(Expand).GetAsync();
                // A folder with no children page leaves the total unchanged.
                if (folder?.Children != null)
                {
                    await ProcessDriveItems(folder.Children.CurrentPage);

                    IDriveItemChildrenCollectionPage pageNow = folder.Children;
                    while (pageNow.NextPageRequest != null)
                    {
                        pageNow = await pageNow.NextPageRequest.GetAsync();
                        await ProcessDriveItems(pageNow.CurrentPage);
                    }
                }
            }
            catch (Exception)
            {
                HandleFolderInfoError();
            }

            return OneDriveCapacity;
        }

        /// <summary>
        /// A null page is ignored. An item with a Size value is counted directly, folder or not;
        /// only items without a Size trigger the recursive GetFolderInfo.
        /// </summary>
        private async Task ProcessDriveItems(IEnumerable<DriveItem> items)
        {
            if (items == null) return;

            foreach (var item in items)
            {
                if (item.Size.HasValue)
                {
                    OneDriveCapacity += item.Size.Value;
                }
                else
                {
                    await GetFolderInfo(item.Id);
                }
            }
        }
        /// <summary>
        /// Called both from GetFolderInfo on the worker thread and from FileSizeAfterWork when the
        /// worker threw. It sets the flag that stops Paths from being handed back, signs out, then
        /// closes the window and reports the error.
        /// </summary>
        private void HandleFolderInfoError()
        {
            sizeScanFailed = true;
            AuthenticationHelper.SignOut();
            // This runs on the size worker's thread: the window and the dialog are the UI thread's.
            this.Dispatcher.Invoke(() =>
            {
                if (LoadingIndicator != null)
                {
                    LoadingIndicator.IsBusy = false;
                }
                this.Close();
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LCloudError);
            });
        }



        /// <summary>
        /// Clears the busy state first, so the indicator stops whether or not the count succeeded.
        /// </summary>
        private void FileSizeAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate ()
                {
                    LoadingIndicator.IsBusy = false;
                    OKBtn.IsEnabled = true;
                }));
            if (e.Error != null)
                HandleFolderInfoError();
            // A failed count has closed the window, so no path or capacity is handed back.
            if (sizeScanFailed)
                return;

            //  trim the > 和 space

            UIElementCollection col = PathWrapPN.Children;
            // Each button's text has ">" removed, is trimmed, and gets a backslash appended; for
            // example, "Docs >" contributes "Docs\". Button content must be a string.
            string all_path = "";
            foreach (Button btn in col)
            {
                string test = (btn.Content as string);
                all_path += test.Replace(">", "").Trim()+"\\";
            }
            // Drops the first nine characters of the joined path, so the joined string must be at
            // least that long.
            all_path = all_path.Substring(9, all_path.Length - 9);
            Paths = all_path;
            // DialogResult is set before hiding, so the caller of ShowDialog sees true and can
            // read Paths.
            this.DialogResult = true;
            this.Hide();
        }

        public struct OneDriveDownlodItemSet
        {
            public DriveItem OFile;
            public string OFilePath;

        }
        /// <summary>
        /// Selects the Expand query used by LoadFolderFromPath and GetFolderInfo.
        /// </summary>
        public enum ClientType
        {
            Consumer = 0,
            Business = 1,
        }
        /// <summary>
        /// A ServiceException is shown with its full ToString() on a new line; any other exception
        /// only with its Message.
        /// </summary>
        private static void PresentServiceException(Exception exception)
        {
            string message = null;
            ServiceException serviceException = exception as ServiceException;
            if (serviceException == null)
            {
                message = exception.Message;
            }
            else
            {
                message = string.Format("{0}{1}", Environment.NewLine, serviceException.ToString());
            }
            MessageBox.Show(string.Format("OneDrive reported the following error: {0}", message));
        }
        private void FileItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {

            // Ticks the header box only when every row is selected; an empty list counts as all
            // selected (0 == 0).
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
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
            // IsChecked is a nullable bool, so it is compared with true explicitly.
            if(SelectAllCheckbox.IsChecked == true)
            {
                FileListView.SelectAll();
            }
            else
            {
                FileListView.UnselectAll();
            }
        }

        /// <summary>
        /// Clears the stored account mail and closes without setting DialogResult.
        /// </summary>
        private void LeaveNonAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            s_AccountMail = "";
            this.Close();
        }



        private void FileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext identifies the row; only folder rows are opened.
            OneDriveFileItem focus = (e.OriginalSource as FrameworkElement).DataContext as OneDriveFileItem;
            if (focus != null && (focus.OFile.Folder != null))
            {                
                FileListView.Items.Clear();
                // Not awaited: the level is raised and the breadcrumb added while the load is
                // still running.
                LoadFolderFromPath(focus.OFile.Id);
                i_currentLevel += 1;
                AddOneDriveFoldeButtons(focus.OFile.Id, focus.OFile.Name, i_currentLevel);
            }
        }

        /// <summary>
        /// Deeper buttons are removed first so the new button lands at index Level. Example: from
        /// the root (1 button), double-clicking gives Level 1; RemoveSubButton(1) finds startNumber
        /// 2 &gt; count 0 and returns, and the button is added at index 1. The click handler
        /// captures B_level and ID to reload that folder and trim everything below it.
        /// </summary>
        private void AddOneDriveFoldeButtons(string ID, string FolderName, int Level)
        {
            int B_level = Level;
            RemoveSubButton(B_level);
            var button = new Button();

            button.Content = (FolderName + ">");
            button.Style = System.Windows.Application.Current.FindResource("CloudPathBtn") as Style;
            button.Click += (s, e) =>
            {
                RemoveSubButton(B_level);
                LoadFolderFromPath(ID);
                i_currentLevel = B_level;
                SelectAllCheckbox.IsChecked = false;
            };
            PathWrapPN.Children.Add(button);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the header checkbox in step with per-row checkbox clicks, using the same rule
            // as FileItemLeftMouseUp.
            if (FileListView.SelectedItems.Count == FileListView.Items.Count)
            {
                SelectAllCheckbox.IsChecked = true;
            }
            else
            {
                SelectAllCheckbox.IsChecked = false;
            }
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
            // Setting DialogResult to false tells a ShowDialog caller that nothing was chosen.
            this.DialogResult = false;
            this.Close();
        }
               
        /// <summary>
        /// Signs out and blanks the stored e-mail under the OneDrive section of Setting.ini.
        /// </summary>
        public void ResetSettingIni()
        {
            AuthenticationHelper.SignOut();            
            RwIni.WriteValue(global_var.ODSection, global_var.wordEmail, "");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Clears this profile's cookies on close; any exception while doing so is ignored
                // so closing continues.
                if (browser != null && browser.CoreWebView2 != null)
                {
                    browser.CoreWebView2.CookieManager.DeleteAllCookies();
                }
            }
            catch { }
        }
    }
}
