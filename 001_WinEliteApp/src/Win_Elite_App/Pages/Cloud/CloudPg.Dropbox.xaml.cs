/*
 * Switches the cloud page between its panels and runs the Dropbox half of a cloud-to-local backup.
 * ShowPageState shows one of nine grids at a time and fills in the saved account name on the login
 * panels. For Dropbox, the user picks remote items in a modal DropboxWindow and chooses a local
 * destination folder. The backup button hands the selection to a BackgroundWorker that rejects any
 * path segment longer than 255 characters; its completion handler then switches to the download
 * panel and calls Download with the window's client. FolderDownload walks remote folders
 * recursively and streams each file to disk in 1 MiB chunks, while shared byte counters
 * (lDropboxCapacity, lDropboxCapacityDownloaded) drive the progress display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Win_Elite_App;
using System.ServiceProcess;
using System.Net.Http;
using Google.Apis.Drive.v2;
using Dropbox.Api;
using Dropbox.Api.Files;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Dropbox.Api.Sharing;
using System.Windows.Resources;
using ByteSizeLib;
using Alphaleonis.Win32.Filesystem;
using Microsoft.WindowsAPICodePack.Dialogs;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Microsoft.Identity.Client;
using System.Net.Http.Headers;

using Window = System.Windows.Window;
using Encoding = System.Text.Encoding;
using System.Drawing;
using System.Collections;
using System.Windows.Media.Animation;
using System.Configuration.Install;
using Microsoft.Web.WebView2.Core;
using System.Media;
using System.Windows.Threading;
using Win_Elite_App.Resources;

namespace Win_Elite_App.Pages.Cloud
{
    public partial class CloudPg : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shows exactly one of the nine panels for the given PageState value and runs that panel's
        /// setup. Every case sets all nine grids explicitly, so a new grid must be added to each
        /// case, or it stays visible from an earlier panel.
        /// </summary>
        private void ShowPageState(int ipagestate)
        {
            // The state arrives as an int, so any value that matches no listed PageState falls to
            // default and shows the first page.
            switch(ipagestate)
            {
                case (int)PageState.FirstPage:
                // default shares the FirstPage body, so unknown values also hide every service
                // panel and run CheckLogon again.
                default:
                    {
                        FirstGrid.Visibility = System.Windows.Visibility.Visible;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        CheckLogon();
                        break;
                    }
                case (int)PageState.DropBoxPage:
                    {
                        // The Dropbox email is stored encrypted in the INI file and is decrypted
                        // only when present; an empty value leaves the text box's current text
                        // unchanged.
                        string story = RwIni.ReadValue(global_var.DBSection, global_var.wordEmail);
                        if (!string.IsNullOrEmpty(story))
                        {
                            DropboxMail.Text = TextEncrypt.desDecryptBase64(story);
                        }

                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Visible;                   
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = Visibility.Hidden;
                        // Re-evaluates the backup button, because the items or the destination may
                        // have changed since this panel was last shown.
                        CheckDropboxBackupButtonEnable();
                        break;
                    }
                case (int)PageState.GoogleDrivePage:
                    {
                        // Same pattern as Dropbox: the Google Drive email is read from its own INI
                        // section and decrypted.
                        string mail = RwIni.ReadValue(global_var.GDSection, global_var.wordEmail);
                        if (!string.IsNullOrEmpty(mail))
                        {
                            GoogleDriveMail.Text = TextEncrypt.desDecryptBase64(mail);
                        }

                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Visible;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = Visibility.Hidden;
                        CheckGoogleDriveBackupButtonEnable();
                        break;
                    }
                case (int)PageState.DropBoxDownloadPage:
                    {
                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Visible;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = Visibility.Hidden;
                        // Entering any of the four download panels sets the shared IsBackup flag
                        // to true.
                        global_var.IsBackup = true;
                        break;
                    }
                case (int)PageState.GoogleDriveDownloadPage:
                    {
                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Visible;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = Visibility.Hidden;
                        global_var.IsBackup = true;
                        break;
                    }
                case (int)PageState.iCloudDriveLoginPage:
                    {                    
                        // Unlike Dropbox and Google Drive, the iCloud name is shown exactly as
                        // read, with no decryption.
                        string mail = RwIni.ReadValue(global_var.iCloudSection, global_var.iCloudName);
                        if (!string.IsNullOrEmpty(mail))
                        {
                            iCloudMail.Text = mail;
                        }

                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Visible;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        CheckiCloudDriveBackupButtonEnable();
                        break;
                    }
                case (int)PageState.iCloudDriveDownloadPage:
                    {
                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Visible;
                        OneDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        global_var.IsBackup = true;
                        break;
                    }
                case (int)PageState.OneDrivePage:
                    {                    
                        string mail = string.Empty;
                        // OneDrive login state comes from AuthenticationHelper rather than the INI
                        // file. mail is filled through ref, and the text box changes only when a
                        // login is reported.
                        if (AuthenticationHelper.CheckLogIn(ref mail))
                        {
                            OneDriveMail.Text = mail;
                        }

                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = Visibility.Visible;
                        OneDriveDownloadGrid.Visibility = Visibility.Hidden;
                        CheckOneDriveBackupButtonEnable();
                        break;
                    }
                case (int)PageState.OneDriveDownloadPage:
                    {
                        FirstGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        DropboxDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        GoogleDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudGrid.Visibility = System.Windows.Visibility.Hidden;
                        iCloudDriveDownloadGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveGrid.Visibility = System.Windows.Visibility.Hidden;
                        OneDriveDownloadGrid.Visibility = System.Windows.Visibility.Visible;
                        global_var.IsBackup = true;
                        break;
                    }
            }
        }

        private void FileItemSelected(object sender, MouseButtonEventArgs e)
        {
            var fileItem = (ListViewItem)sender;
            var fileItemData = fileItem.DataContext;
        }

        /// <summary>
        /// The navigation buttons only pass a PageState to ShowPageState; all per-panel setup lives
        /// there.
        /// </summary>
        private void GoDropboxBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowPageState((int)PageState.DropBoxPage);
        }

        private void GoGoogleDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowPageState((int)PageState.GoogleDrivePage);
        }

        private void GoiCloudBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowPageState((int)PageState.iCloudDriveLoginPage);
        }

        private void GoOneDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowPageState((int)PageState.OneDrivePage);
        }

        /// <summary>
        /// Lets code that has no page reference log out of Dropbox through the static Instance.
        /// Raising Click on the button runs the same handlers a user click would, so the logout
        /// steps exist in one place. It does nothing when no page instance exists.
        /// </summary>
        public static void TriggerDropboxLogout()
        {
            if (Instance != null)
            {
                Instance.DropboxLogoutBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        /// <summary>
        /// Google Drive counterpart of TriggerDropboxLogout, with the same null check on Instance.
        /// </summary>
        public static void TriggerGoogleDriveLogout()
        {
            if (Instance != null)
            {
                Instance.GoogleDriveLogoutBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        /// <summary>
        /// Clears the Dropbox selection, the account fields and the saved settings. A new
        /// DropboxWindow is created only to call ResetSettingIni, and it replaces dropWindow, so
        /// later code that reads dropWindow no longer sees the earlier window's selection or
        /// client.
        /// </summary>
        private void DropboxLogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            DropboxItemListView.Items.Clear();
            DropboxAddFilesImageButton.Visibility = Visibility.Visible;

            dropWindow = new DropboxWindow();
            dropWindow.ResetSettingIni();
            DropboxMail.Text = "";
            DropboxAccount.Text = "";
            DropboxLogoutBtn.Visibility = Visibility.Hidden;
            DropboxLogInBtn.Visibility = Visibility.Hidden;
            DropboxAccountPhoto.Visibility = Visibility.Hidden;
            // Restores the default account picture on the first page from an application resource
            // URI.
            DropboxAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
        }

        private void GoogleDriveLogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the saved Google logon file when it exists, then resets the panel the same
            // way as the Dropbox logout.
            if (System.IO.File.Exists(GoogleLogonPath))
                System.IO.File.Delete(GoogleLogonPath);

            GoogleDriveItemListView.Items.Clear();
            GoogleDriveAddFilesImageButton.Visibility = Visibility.Visible;

            googleWindow = new GoogleDriveWindow();
            googleWindow.ResetSettingIni();
            GoogleDriveMail.Text = "";
            GoogleAccount.Text = "";
            GoogleDriveLogoutBtn.Visibility = Visibility.Hidden;
            GoogleDriveLogInBtn.Visibility = Visibility.Hidden;
            GoogleDriveAccountPhoto.Visibility = Visibility.Hidden;
            GoogleDriveAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
        }

        private void iCloudDriveLogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            iCloudItemListView.Items.Clear();
            iCloudAddFilesImageButton.Visibility = Visibility.Visible;

            // Same reset pattern for iCloud: a new window object replaces the field and clears its
            // saved settings.
            this.iCloudDriveWindow = new iCloudDriveWindow();
            this.iCloudDriveWindow.ResetSettingIni();
            iCloudMail.Text = "";
            iCloudAccount.Text = "";
            iCloudDriveLogoutBtn.Visibility = Visibility.Hidden;
            iCloudDriveLogInBtn.Visibility = Visibility.Hidden;
            iCloudAccountPhoto.Visibility = Visibility.Hidden;
            iCloudAccountPhotoFirst.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
        }

        private void ReturnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Going back goes through ShowPageState, so the first-page setup, including
            // CheckLogon, runs again.
            ShowPageState((int)PageState.FirstPage);
        }

        /// <summary>
        /// The backup button is enabled only when a destination folder is set and at least one
        /// remote item is listed. It is rechecked after picking items, after picking a destination,
        /// and whenever the Dropbox panel is shown.
        /// </summary>
        private void CheckDropboxBackupButtonEnable()
        {
            if (DropboxDestTB.Text != null && DropboxDestTB.Text != "" && DropboxItemListView.Items != null && DropboxItemListView.Items.Count > 0)
            {
                DropboxBackupButton.IsEnabled = true;
            }
            else
            {
                DropboxBackupButton.IsEnabled = false;
            }
        }

        private void DropboxAddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            // The picker opens only when MainWindow reports a web connection; otherwise a message
            // is shown and nothing else changes.
            if (MainWindow.CheckWebConnection())
            {
                dropWindow = new DropboxWindow();
                dropWindow.Owner = Application.Current.MainWindow;
                dropWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // LogIn is called before ShowDialog, so the window signs in before it becomes
                // modal.
                dropWindow.LogIn();
                dropWindow.ShowDialog();

                // Only a DialogResult of true replaces the list; any other result keeps the
                // previous items, capacity and button text.
                if (dropWindow.DialogResult == true)
                {
                    DropboxItemListView.Items.Clear();
                    // The selection is also kept in tempSelectedItemsDropbox, which the backup
                    // click falls back to when the window's own selection is empty.
                    System.Collections.IList items = dropWindow.FileListView.SelectedItems;
                    tempSelectedItemsDropbox = items;
                    foreach (var item in items)
                    {
                        // Items are read through dynamic, so each selected item must expose
                        // sFileName, or the binder throws at run time.
                        DropboxItemListView.Items.Add(new DropboxItem { str_FileName = ((dynamic)item).sFileName });
                    }
                    // lDropboxCapacity is the total remote size. The free-space check and every
                    // progress percentage divide by or compare against it.
                    lDropboxCapacity = (long)dropWindow.DropboxCapacity;
                    DropboxAddFolderBtn.Content = "Dropbox (" + dropWindow.DBCapacity + ")";
                    DropboxAddFilesImageButton.Visibility = Visibility.Hidden;
                    CheckDropboxBackupButtonEnable();
                }
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
        }

        private void DropboxSelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            // A single-folder picker that starts in the current destination, if one is set.
            var dlg = new CommonOpenFileDialog();
            dlg.Multiselect = false;
            dlg.IsFolderPicker = true;
            dlg.InitialDirectory = DropboxDestTB.Text;
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (dlg.FileName != null)
                {
                    FileInfo fileInfo = new FileInfo(dlg.FileName);
                    DropboxDestTB.Text = fileInfo.FullName;

                    // Free space is read from the root of the chosen path, which is either a
                    // drive root or a network share.
                    Alphaleonis.Win32.Filesystem.DriveInfo destDriveInfo = new Alphaleonis.Win32.Filesystem.DriveInfo(System.IO.Path.GetPathRoot(DropboxDestTB.Text));
                    // Free space is read only when the drive reports ready. Otherwise
                    // lDiskCapacity keeps its earlier value, even though the destination text has
                    // already changed.
                    if (destDriveInfo.IsReady == true)
                    {
                        lDiskCapacity = destDriveInfo.AvailableFreeSpace;
                        string diskCapacity = SizeConverter.GetBytesReadable(lDiskCapacity);
                        DropboxSelectDestBtnText.Text = " (" + diskCapacity + ")";
                    }
                    // The placeholder image is hidden whenever a folder was returned, whether or
                    // not the drive was ready.
                    DropboxSelectDestImageButton.Visibility = Visibility.Hidden;
                }
                // Runs on every confirmed dialog, so the button state follows the destination
                // text, including when FileName was null.
                CheckDropboxBackupButtonEnable();
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread, so UI controls are touched only through the
        /// Dispatcher. It copies the chosen items into TempDownloadList and stops at the first item
        /// whose path has a name segment longer than 255 characters.
        /// </summary>
        private void dropboxBackupDoWork(object sender, DoWorkEventArgs e)
        {
            var items = (System.Collections.IList)e.Argument;
            // BeginInvoke queues the busy state without waiting, so the path check below does not
            // wait on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                DropboxBackupButton.IsEnabled = false;
                LoadingIndicatorDropbox.IsBusy = true;
            }));
            string str = "";

            // Rebuilt on every run. On the cancelled path it holds only the items checked before
            // the long one, and the completion handler does not use it.
            TempDownloadList = new List<DropFileItem>();
            foreach (var item in items)
            {
                var DownloadItem = (DropFileItem)item;

                // Dropbox paths use "/", so they are converted to "\" and split into names. For
                // "/Photos/a.jpg" the segments are "", "Photos" and "a.jpg", and only a segment
                // over 255 characters matches.
                IEnumerable<string> PathToLong = DownloadItem.path.Replace("/", "\\").Trim().Split(Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar).Where(p => p.Length > 255);
                if (PathToLong.Count() > 0)
                {
                    str = PathToLong.FirstOrDefault();
                    // The dialog is a window, so it is opened on the UI thread.
                    Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", str + " File / Folder name is more than 255 characters"));
                    // Returning here ends DoWork early and marks the job as cancelled, so the
                    // completion handler does not start a download.
                    e.Cancel = true;
                    return;
                }
                else
                {
                    // Items that pass the length check keep their original order for the download.
                    TempDownloadList.Add(DownloadItem);
                }
            }
        }

        /// <summary>
        /// Runs after DoWork ends and queues its body to the UI thread. The busy state is cleared
        /// first, so the button works again after an error or a rejected long name.
        /// </summary>
        private void dropboxBackupAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                DropboxBackupButton.IsEnabled = true;
                LoadingIndicatorDropbox.IsBusy = false;
                if (e.Error != null)
                {
                    // An exception thrown in DoWork arrives here as e.Error; it is only logged,
                    // and no dialog is shown.
                    AppLog.LogDebugInfo(e.Error.ToString());
                    return;
                }
                if (e.Cancelled)
                {
                    return;
                }

                // The downloaded-byte counter is reset before the download panel appears, so
                // progress for this job starts at 0%.
                lDropboxCapacityDownloaded = 0;
                ShowPageState((int)PageState.DropBoxDownloadPage);
                DropboxDownloadProcessGrid.Visibility = Visibility.Visible;
                DropboxDownloadFinishGrid.Visibility = Visibility.Hidden;
                CopyStatusTB.Text = Win_Elite_App.Resources.Resources.MSG_PleaseWaitForFileCalculationFinish;
                FileProgressTB.Text = "";
                // s_DestPath holds this job's destination. The logged IndexOfAny result is -1 when
                // the path contains no invalid path characters.
                s_DestPath = DropboxDestTB.Text;
                AppLog.LogDebugInfo(s_DestPath);
                AppLog.LogDebugInfo(s_DestPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()).ToString());
                ShowDestTB.Text = DropboxDestTB.Text;
                // Download receives the client from dropWindow and the list checked in DoWork, so
                // dropWindow must still be the window that was used to pick the items.
                Download(dropWindow.Globaldbx, TempDownloadList);
                PRingDropbox.IsActive = true;
            }));
        }

        /// <summary>
        /// Shows the cancel button, clears the cancel flag and sends usage events, then validates
        /// in order: free space, item count, destination. Only the first failing check shows a
        /// message; for example, with 5 GB selected and 2 GB free, the no-space message appears and
        /// no worker starts.
        /// </summary>
        private async void DropboxBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            DLCancelBtn.Visibility = Visibility.Visible;
            bDropboxDownloadCancelled = false;
            // The tracking calls run before validation, so the events are recorded even when a
            // check below fails.
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Dropbox, null, null);
            AppLog.LogCrash("\r\n" + WhatEvent.Func_Dropbox);
            parameters.Add(EventParameter.Value, Value.CloudBackup);
            parameters.Add(EventParameter.Service, Service.Dropbox);
            GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters, null);

            if (lDropboxCapacity > lDiskCapacity)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoEnoughSpace);
            }
            else if (DropboxItemListView.Items.Count == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
            }
            else if (DropboxDestTB.Text == "" || DropboxDestTB.Text == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectDestinationFolder);
            }
            else
            {
                System.Collections.IList items = null;
                // Prefers the window's current selection and falls back to the list saved when the
                // picker closed.
                if (dropWindow.FileListView.SelectedItems.Count > 0)
                {
                    items = dropWindow.FileListView.SelectedItems;
                }
                else
                {
                    items = tempSelectedItemsDropbox;
                }
                // setup background thread
                backgroundWorkerDropboxBackup = new BackgroundWorker();
                // A new worker is created on each click, so handlers from earlier clicks are never
                // attached to it twice.
                backgroundWorkerDropboxBackup.DoWork += new DoWorkEventHandler(dropboxBackupDoWork);
                backgroundWorkerDropboxBackup.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dropboxBackupAfterWork);

                // The item list becomes e.Argument in dropboxBackupDoWork.
                backgroundWorkerDropboxBackup.RunWorkerAsync(items);
            }
        }

        /// <summary>
        /// Turns a Dropbox share URL into a direct-download link by replacing "?dl=0" with "?dl=1",
        /// then opens it with the system's default handler. A URL without that exact text is opened
        /// unchanged.
        /// </summary>
        public void FolderDownloadProcess(SharedLinkMetadata response)
        {
            string url = response.Url.Replace("?dl=0", "?dl=1");
            AppLog.LogDebugInfo(url);
            Process.Start(url);
        }

        /// <summary>
        /// Creates a shared link for the item's Dropbox path and hands it to FolderDownloadProcess,
        /// so the item is fetched through the opened link rather than this page's own copy loop.
        /// </summary>
        private async Task CreateSharedLink(DropboxClient dbx, DropFileItem Item)
        {
            var response = await dbx.Sharing.CreateSharedLinkWithSettingsAsync(Item.path);
            FolderDownloadProcess(response);
        }

        /// <summary>
        /// Copies a Dropbox folder into the local directory named by file, depth first: each
        /// subfolder is fully downloaded by a recursive call before the next entry is handled.
        /// Progress uses lDropboxCapacityDownloaded and lDropboxCapacity, which are shared with the
        /// rest of the page.
        /// </summary>
        private async Task FolderDownload(DropboxClient dbx, FileInfo file, string item)
        {
            string dirFullName = file.FullName;
            // The local folder is created when missing, so an empty remote folder still appears at
            // the destination.
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(dirFullName))
            {
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(dirFullName);
            }

            // List all of the files and folders in a folder.
            var list = await dbx.Files.ListFolderAsync(item);

            // These entries are the first page of the listing; later pages come through the cursor
            // loop below.
            foreach (var child in list.Entries)
            {
                if (child.IsFolder)
                {
                    // The local child path repeats the remote name, and the recursive call uses
                    // PathDisplay as the remote path.
                    FileInfo fileTemp = new FileInfo(Alphaleonis.Win32.Filesystem.Path.Combine(dirFullName, child.Name));
                    await FolderDownload(dbx, fileTemp, child.PathDisplay);

                }
                else if (child.IsFile)
                {
                    var DestFile = Alphaleonis.Win32.Filesystem.Path.Combine(dirFullName, child.Name);
                    // DownloadAsync returns the metadata first. The server-reported size is kept
                    // for the running total, and the content stream is read separately.
                    var response = await dbx.Files.DownloadAsync(child.PathDisplay);
                    ulong fileSize = response.Response.Size;
                    byte[] bytes = new byte[1024 * 1024];

                    // The copy runs on the thread pool with the shared token. If the token is
                    // already cancelled the task does not start, and a cancel during the copy
                    // surfaces as an exception that leaves FolderDownload.
                    await Task.Run(async () =>
                    {
                        using (var stream = await response.GetContentAsStreamAsync())
                        {
                            using (var fileStream = Alphaleonis.Win32.Filesystem.File.Create(DestFile))
                            {
                                // Reads up to 1 MiB (1,048,576 bytes) per pass; Read returns 0 at
                                // the end of the stream, which ends the loop.
                                var read = stream.Read(bytes, 0, 1024 * 1024);
                                double percent2 = 0;
                                while (read > 0)
                                {
                                    // Cancellation is checked before every chunk write, so a
                                    // cancel stops the copy within one chunk.
                                    source.Token.ThrowIfCancellationRequested();
                                    fileStream.Write(bytes, 0, read);
                                    // The live percent adds the bytes written to the current file
                                    // to the total of finished files. With 100 MB selected, 40 MB
                                    // finished and 5 MB of this file written, it is 45.
                                    percent2 = 100d * (lDropboxCapacityDownloaded + fileStream.Length) / lDropboxCapacity;
                                    
                                    DropboxUpdateUI(child.Name, percent2);
                                    read = stream.Read(bytes, 0, 1024 * 1024);
                                }
                            }
                            return "success";
                        }
                    }, source.Token);

                    // After the copy, the finished total grows by the server-reported size, not by
                    // the bytes written, and the remaining-time text is computed from that total.
                    lDropboxCapacityDownloaded = lDropboxCapacityDownloaded + (long)fileSize;
                    string leftTime = DropboxDE.getRemainsTimeString(lDropboxCapacityDownloaded);
                    TimeLeftTB.Text = leftTime;
                    var tmpPercent = (double)lDropboxCapacityDownloaded / (double)lDropboxCapacity * 100d;
                    DropboxUpdateUI(child.Name, tmpPercent);
                    // Both counters advance once per finished file; folders are not counted.
                    d_CurrentDLCount = d_CurrentDLCount + 1;
                    d_AllDLCount = d_AllDLCount + 1;
                }
            }
            var ListNow = list;
            // The listing can come back in pages. While HasMore is true, the cursor fetches the
            // next page, and each entry is handled exactly as in the first page, so any change
            // must be made in both loops.
            while (ListNow.HasMore)
            {
                ListNow = await dbx.Files.ListFolderContinueAsync(ListNow.Cursor);
                foreach (var child in ListNow.Entries)
                {
                    if (child.IsFolder)
                    {
                        FileInfo fileTemp = new FileInfo(Alphaleonis.Win32.Filesystem.Path.Combine(dirFullName, child.Name));
                        await FolderDownload(dbx, fileTemp, child.PathDisplay);

                    }
                    else if (child.IsFile)
                    {
                        var DestFile = Alphaleonis.Win32.Filesystem.Path.Combine(dirFullName, child.Name);
                        var response = await dbx.Files.DownloadAsync(child.PathDisplay);
                        ulong fileSize = response.Response.Size;
                        byte[] bytes = new byte[1024 * 1024];

                        await Task.Run(async () =>
                        {
                            using (var stream = await response.GetContentAsStreamAsync())
                            {
                                using (var fileStream = Alphaleonis.Win32.Filesystem.File.Create(DestFile))
                                {
                                    var read = stream.Read(bytes, 0, 1024 * 1024);
                                    double percent = 0;
                                    while (read > 0)
                                    {
                                        source.Token.ThrowIfCancellationRequested();
                                        fileStream.Write(bytes, 0, read);
                                        // Same live-percent formula as the first-page loop.
                                        percent = 100d * (lDropboxCapacityDownloaded + fileStream.Length) / lDropboxCapacity;
                                        DropboxUpdateUI(child.Name, percent);
                                        read = stream.Read(bytes, 0, 1024 * 1024);
                                    }
                                }
                                return "success";
                            }
                        }, source.Token);

                        lDropboxCapacityDownloaded = lDropboxCapacityDownloaded + (long)fileSize;
                        string leftTime = DropboxDE.getRemainsTimeString(lDropboxCapacityDownloaded);
                        TimeLeftTB.Text = leftTime;
                        var tmpPercent = (double)lDropboxCapacityDownloaded / (double)lDropboxCapacity * 100d;
                        DropboxUpdateUI(child.Name, tmpPercent);
                        d_CurrentDLCount = d_CurrentDLCount + 1;
                        d_AllDLCount = d_AllDLCount + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Cuts a string so its UTF-8 form fits in maxLength bytes without splitting a multi-byte
        /// character; a string already within the limit is returned unchanged.
        /// </summary>
        public static string LimitByteLength(string input, int maxLength)
        {
            var byteArray = Encoding.UTF8.GetBytes(input);
            var result = string.Empty;
            if (byteArray.Length > maxLength)
            {
                // pos starts at the first byte past the limit. Here maxLength is less than the
                // array length, so the index is valid for any non-negative maxLength.
                var pos = maxLength;
                // A byte with its top bit set belongs to a multi-byte character: either a lead
                // byte (11xxxxxx) or a continuation byte (10xxxxxx).
                if ((pos >= 0) && ((byteArray[pos] & Convert.ToByte("10000000", 2)) > 0)) // continue byte.
                {
                    // Steps back over continuation bytes to the lead byte of the character that
                    // crosses the limit, so the cut falls before that character. "héllo" is 68 C3
                    // A9 6C 6C 6F: with maxLength 2, byte 2 is A9, pos moves to 1 (C3) and the
                    // result is "h"; with maxLength 3, byte 3 is 6C, pos stays and the result is
                    // "hé".
                    for (; ((pos >= 0)
                            && (Convert.ToByte("11000000", 2) != (byteArray[pos] & Convert.ToByte("11000000", 2)))); pos--)
                    {
                        //Move position to first byte. 
                    }
                }
                // When the cut lands at 0, because the first character alone exceeds the limit,
                // the result stays empty.
                if (pos != 0)
                {
                    result = Encoding.UTF8.GetString(byteArray, 0, pos);
                }
            }
            else
            {
                result = input;
            }

            return result;
        }
    }
}
