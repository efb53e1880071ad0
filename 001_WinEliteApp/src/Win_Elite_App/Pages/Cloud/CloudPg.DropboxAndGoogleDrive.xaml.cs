/*
 * Handles the Dropbox and Google Drive download flows of the cloud page: choosing remote items,
 * copying them into a local destination folder, and reporting progress, failures and analytics
 * events. A Dropbox download runs as an async loop that streams each file in 1 MiB chunks on a
 * pool thread, checks the shared cancellation token, and reports progress through DropboxUpdateUI,
 * ending in PlanFinish. A Google Drive backup first expands the selection and checks name lengths
 * on a BackgroundWorker. It then runs DownloadGoogleDrive on its own thread, and
 * GoogleDrivePlanFinish can start DownloadGoogleDriveFail on a new thread for just the failed
 * items. Both flows share the counters d_AllDLCount, d_CurrentDLCount and i_ErrorCount, the timer,
 * s_DestPath and the cancel flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Win_Elite_App.Utilities;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Google.Apis.Drive.v2.Data;
using Formatting = Newtonsoft.Json.Formatting;
using File = Google.Apis.Drive.v2.Data.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.ComponentModel;
using System.Windows.Documents;


using Dropbox.Api;
using Dropbox.Api.Files;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Google.Apis.Oauth2.v2.Data;
using Microsoft.AppCenter.Analytics;
using System.Collections.Concurrent;
using TaskStatus = System.Threading.Tasks.TaskStatus;
using Google.Apis.Download;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Net.Http.Headers;
using Win_Elite_App.Resources;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Shapes;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// CloudPg.xaml 的互動邏輯
    /// </summary>
    public partial class CloudPg : UserControl
    {
        #region Dropbox
        /// <summary>
        /// Downloads each selected Dropbox entry under s_DestPath, keeping the path below the
        /// Dropbox root. Folders go to FolderDownload, and files are streamed here. Completion and
        /// failure are reported separately, and both end in PlanFinish. TimeLeftTB is set directly
        /// rather than through the Dispatcher, so this method has to be started on the UI thread.
        /// Its awaits carry no ConfigureAwait(false), so they resume there.
        /// </summary>
        private async System.Threading.Tasks.Task Download(DropboxClient dbx, List<DropFileItem> downloadList)
        {
            // The estimator is built on the total byte count chosen in the Dropbox window. Later
            // it turns lDropboxCapacityDownloaded into a remaining-time string.
            DropboxDE = new DownloadEstimator(dropWindow.DropboxCapacity);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StartTimer();
            }));
            // These counters are shared with DropboxUpdateUI and PlanFinish. Resetting them here
            // keeps the totals of an earlier run out of this run's file counter.
            d_AllDLCount = 0;
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            Assembly Version_Cal = Assembly.GetExecutingAssembly();
            Version Version_Current = Version_Cal.GetName().Version;
            try
            {
                foreach (var Item in downloadList)
                {
                    // The estimate shown for an item uses only the bytes of files that have
                    // already finished.
                    string spendTime = DropboxDE.getRemainsTimeString(lDropboxCapacityDownloaded);
                    TimeLeftTB.Text = spendTime;
                    // Any percent of 100 or more fails the range check in DropboxUpdateUI. This
                    // call therefore updates the file name only and leaves the progress bar as it
                    // is.
                    DropboxUpdateUI(Item.sFileName, 101);
                    string DestFile = string.Empty;
                    AppLog.LogDebugInfo(Item.path);
                    AppLog.LogDebugInfo(Item.path.Length.ToString());
                    // Logs the index of the first invalid path character, or -1 if there is none,
                    // before that same check decides whether the item is skipped.
                    AppLog.LogDebugInfo(Item.path.IndexOfAny(Path.GetInvalidPathChars()).ToString());
                    // Maps the Dropbox path onto the local folder. For example, s_DestPath
                    // "D:\Backup" with path "/Photos/a.jpg" gives "D:\Backup\Photos\a.jpg".
                    DestFile = s_DestPath + Item.path.Replace("/", "\\").Trim();
                    AppLog.LogDebugInfo(DestFile);
                    AppLog.LogDebugInfo(DestFile.IndexOfAny(Path.GetInvalidPathChars()).ToString());
                    // An item with an invalid local path counts toward both the total and the
                    // failures, and is skipped without downloading.
                    if (DestFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    {
                        i_ErrorCount++;
                        d_AllDLCount++;
                        continue;
                    }
                    // Folder items are handled entirely by FolderDownload. Neither d_AllDLCount
                    // nor d_CurrentDLCount is changed for them in this method.
                    if (Item.IsFolder == true)
                    {
                        #region Folder
                        FileInfo folder = new FileInfo(DestFile);
                        await FolderDownload(dbx, folder, Item.path);
                        #endregion
                    }
                    else
                    {
                        #region File
                        FileInfo file = new FileInfo(DestFile);
                        // Cuts the path at the last backslash to get the parent folder, for
                        // example "D:\Backup\Photos" from "D:\Backup\Photos\a.jpg". The folder is
                        // created first so that File.Create below can open the file.
                        var FileName = file.FullName.Substring(0, file.FullName.LastIndexOf("\\"));
                        if (!Directory.Exists(FileName))
                        {
                            Directory.CreateDirectory(FileName);
                        }

                        var response = await dbx.Files.DownloadAsync(Item.path);
                        // The size from the response metadata is what advances the running byte
                        // total after the copy, not the number of bytes written.
                        ulong fileSize = response.Response.Size;
                        const int bufferSize = 1024 * 1024;
                        var buffer = new byte[bufferSize];
                        AppLog.LogDebugInfo(Item.path);
                        // The blocking read and write loop runs on a pool thread so the UI stays
                        // responsive. Progress still reaches the controls because DropboxUpdateUI
                        // goes through Dispatcher.Invoke. If the token is already cancelled, the
                        // task never starts and awaiting it throws.
                        await Task.Run(async () =>
                        {
                            using (var fileStream = await response.GetContentAsStreamAsync())
                            {
                                using (var file2 = Alphaleonis.Win32.Filesystem.File.Create(DestFile))
                                {
                                    var readBytes = fileStream.Read(buffer, 0, bufferSize);
                                    var progress = 0.0;
                                    while (readBytes > 0)
                                    {

                                        // Cancellation is checked once per 1 MiB chunk. The
                                        // exception it throws leaves the whole item loop and lands
                                        // in the catch below.
                                        source.Token.ThrowIfCancellationRequested();
                                        file2.Write(buffer, 0, readBytes);
                                        // Overall percent counts the finished bytes plus this
                                        // file's bytes so far. For example, 50 MB done, 30 MB
                                        // written and 200 MB in total give 100 × 80 / 200 = 40.
                                        progress = ((100.00 * (lDropboxCapacityDownloaded + file2.Length)) / lDropboxCapacity);
                                        DropboxUpdateUI(Item.path, progress);
                                        readBytes = fileStream.Read(buffer, 0, bufferSize);
                                    }
                                }
                                return "success";
                            }
                        }, source.Token);
                        // This is the only point where the shared byte total grows for a Dropbox
                        // file. Both the next item's estimate and the percent reported on the next
                        // line depend on it.
                        lDropboxCapacityDownloaded = lDropboxCapacityDownloaded + (long)fileSize;
                        spendTime = DropboxDE.getRemainsTimeString(lDropboxCapacityDownloaded);
                        TimeLeftTB.Text = spendTime;
                        DropboxUpdateUI(Item.path, ((double)lDropboxCapacityDownloaded / (double)lDropboxCapacity) * 100.00);
                        // Both counters go up only after a file has been fully written.
                        d_CurrentDLCount = d_CurrentDLCount + 1;
                        d_AllDLCount = d_AllDLCount + 1;
                        #endregion

                    }
                }
                // Reached only when every item was processed without an exception, whether it was
                // downloaded or skipped for an invalid path.
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Dropbox_Complete, Version_Current.ToString());
                AppLog.LogCrash(WhatEvent.Func_Dropbox_Complete);
                parameters.Add(EventParameter.Result, Result.DropboxComplete);
                GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
            }
            catch (Exception ex)
            {
                // A cancelled CancellationTokenSource cannot be reset. A fresh one is put in place
                // so the next run's token does not start out cancelled. An
                // OperationCanceledException from the cancel button also ends up here, so
                // cancellation is reported through this failure path too.
                source = new CancellationTokenSource();
                this.Dispatcher.Invoke(() =>
                {
                    // Undoes the disabled button and visible spinner that DLCancelBtn_Click sets,
                    // so the user can start another Dropbox backup.
                    DropboxBackupButton.IsEnabled = true;
                    dbSpinner.Visibility = Visibility.Collapsed;
                });
                // Recomputes failures as items counted into the total but never completed. With
                // the counting above, that is the number of items skipped for an invalid path.
                i_ErrorCount = d_AllDLCount - d_CurrentDLCount;
                AppLog.LogEX("DownloadDropbox Exception", ex.ToString());
                Gtracker.trackEventAsync(
                    Category.CommonAction,
                    WhatEvent.Func_Dropbox_Fail,
                    LimitByteLength(Version_Current.ToString() + "-" + ex.Message, 500));
                AppLog.LogCrash(WhatEvent.Func_Dropbox_Fail + ": " + ex.Message);
                parameters.Add(EventParameter.Result, Result.DropboxFail);
                parameters.Add(EventParameter.Reason, "Dropbox-" + ex.Message);
                GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
            }
            // Runs after both the success path and the catch. The finish screen is therefore
            // always shown, and the estimator is reset for the next run.
            PlanFinish();
            DropboxDE.Reset();
        }
        /// <summary>
        /// Writes the UTF-8 bytes of content as folder/file in Dropbox, replacing any existing file
        /// through WriteMode.Overwrite. The new revision is printed to the console.
        /// </summary>
        private async System.Threading.Tasks.Task Upload(DropboxClient dbx, string folder, string file, string content)
        {
            using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                var updated = await dbx.Files.UploadAsync(
                    folder + "/" + file,
                    WriteMode.Overwrite.Instance,
                    body: mem);
                Console.WriteLine("Saved {0}/{1} rev {2}", folder, file, updated.Rev);
            }
        }

        /// <summary>
        /// when download finish, call this function
        /// </summary>
        public void PlanFinish()
        {
            // Everything runs in one Dispatcher.Invoke because this is called from Download, whose
            // code may be running on a non-UI context.
            Dispatcher.Invoke(() =>
            {
                timer.Stop();
                global_var.IsBackup = false;
                DLCancelBtn.Visibility = Visibility.Collapsed;
                ExitBtn.Visibility = Visibility.Visible;
                // bDropboxDownloadCancelled is set by DLCancelBtn_Click. A cancelled run shows 0%
                // while any other finished run shows 100%, even if some items failed.
                if (bDropboxDownloadCancelled == true)
                {
                    CopyProgress.SetPercent(0, setImmediately: true);
                    ProgressTB.Text = "0%";
                }
                else
                {
                    CopyProgress.SetPercent(100, setImmediately: true);
                    ProgressTB.Text = "100%";
                }
                CopyStatusTB.Text = Win_Elite_App.Resources.Resources.LCompleted;
                // The finish screen shows completed/total and the failure count as plain numbers,
                // without the localized labels used during the download.
                FileProgressTB.Text = string.Format("{0}/{1}", d_CurrentDLCount, d_AllDLCount);
                FileProgressFailTB.Text = string.Format("{0}", i_ErrorCount);

                DropboxDownloadProcessGrid.Visibility = Visibility.Hidden;
                DropboxDownloadFinishGrid.Visibility = Visibility.Visible;
                PRingDropbox.IsActive = false;
            });
            AppLog.LogPN("Cloud:DropboxDownload", Win_Elite_App.Resources.Resources.LDone.ToString());
        }

        /// <summary>
        /// call this function when  update download status
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="percent"></param>
        public void DropboxUpdateUI(string filename, double percent)
        {
            // Only values in [0, 100) move the bar and the text. Callers pass 101 to change just
            // the file name, and PlanFinish sets the final 100%.
            Dispatcher.Invoke(() =>
            {
                PlanNameTB.Text = filename;
                if (percent < 100 && percent >= 0)
                {
                    CopyProgress.SetPercent(percent);
                    ProgressTB.Text = ((int)percent).ToString() + "%";
                    // Refresh is called right after SetPercent, apparently to repaint the bar
                    // before the next chunk is written.
                    CopyProgress.Refresh();
                    FileProgressTB.Text = string.Format("{0}/{1}" + Win_Elite_App.Resources.Resources.LFilecounter + ", {2}" + Win_Elite_App.Resources.Resources.LFailed, d_CurrentDLCount, d_AllDLCount, i_ErrorCount);

                }
            });
        }


        /// <summary>
        /// Requests cancellation of the running Dropbox download, which the chunk loop in Download
        /// picks up at its next 1 MiB read. It then returns to the Dropbox page and locks the
        /// backup button until Download's catch unlocks it.
        /// </summary>
        private void DLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (source != null)
            {
                source.Cancel();
            }
            // PlanFinish reads this flag to show 0% instead of 100%.
            bDropboxDownloadCancelled = true;
            ShowPageState((int)PageState.DropBoxPage);
            this.Dispatcher.Invoke(() =>
            {
                DropboxBackupButton.IsEnabled = false;
                dbSpinner.Visibility = Visibility.Visible;
            });
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Dropbox_Cancel, Version_Current.ToString());
            AppLog.LogCrash(WhatEvent.Func_Dropbox_Cancel);
            parameters.Add(EventParameter.Result, Result.DropboxCancel);
            GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns to the first page and swaps the Cancel and Exit buttons back, so the next
        /// Dropbox run starts in its in-progress state.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowPageState((int)PageState.FirstPage);
            CopyProgress.SetPercent(0, setImmediately: true);
            ProgressTB.Text = "0%";
            DLCancelBtn.Visibility = Visibility.Visible;
            ExitBtn.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Hover feedback: the destination path text turns blue while the pointer is over it and
        /// turns grey again in ShowDestTB_MouseLeave.
        /// </summary>
        private void ShowDestTB_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#007aff");
        }
        /// <summary>
        /// Opens the destination folder in the shell when it still exists. A path that no longer
        /// exists is ignored without a message.
        /// </summary>
        private void ShowDestTB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string path = ShowDestTB.Text;
            if (Directory.Exists(path) == true)
            {
                Process.Start(path);

            }
        }

        private void ShowDestTB_MouseLeave(object sender, MouseEventArgs e)
        {
            ShowDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#333333");
        }

        private void DestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {
            string path = ShowDestTB.Text;
            if (Directory.Exists(path) == true)
            {
                Process.Start(path);

            }
        }

        /// <summary>
        /// The Google Drive backup button is enabled only when a destination path is set and at
        /// least one item is listed.
        /// </summary>
        private void CheckGoogleDriveBackupButtonEnable()
        {
            if (GoogleDriveDestTB.Text != null
                && GoogleDriveDestTB.Text != ""
                && GoogleDriveItemListView.Items != null
                && GoogleDriveItemListView.Items.Count != 0)
            {
                GoogleDriveBackupButton.IsEnabled = true;
            }
            else
            {
                GoogleDriveBackupButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// displace and sign in to google drive, once sign in successful, it will get google drive folders and file list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GoogleDriveAddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            // The version check runs before sign-in. Its argument is true when the main window is
            // not the active window.
            CheckAppVersion.GetVersionCode(!Application.Current.MainWindow.IsActive);
            if (MainWindow.CheckWebConnection() == true)
            {
                try
                {
                    // A new GoogleDriveWindow is made on every click. It signs in and lets the
                    // user choose items, and stays as googleWindow for later use by the backup
                    // handlers.
                    googleWindow = new GoogleDriveWindow();
                    googleWindow.Owner = Application.Current.MainWindow;
                    googleWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    googleWindow.CheckAuthStart();
                    googleWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    Gtracker.trackEventAsync(
                    Category.CommonAction,
                    WhatEvent.Func_GoogleSignIn_Fail,
                    "GoogleDrive-" + ex.Message);
                    AppLog.LogCrash(WhatEvent.Func_GoogleSignIn_Fail + ": " + ex.Message);
                    parameters.Add(EventParameter.Result, Result.GoogleDriveFail);
                    parameters.Add(EventParameter.Reason, "GoogleDrive-" + ex.Message);
                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                }
                // Read even when sign-in threw, so googleWindow must hold a window by this point.
                if (googleWindow.DialogResult == true)
                {
                    GoogleDriveItemListView.Items.Clear();
                    IList items = googleWindow.FileListView.SelectedItems;
                    // The selection and path are kept so that the backup handlers can fall back to
                    // them when the window's own selection or Paths is empty.
                    tempSelectedItemsGoogle = items;
                    tempPathGoogle = googleWindow.Paths;
                    // The selected items are untyped, so dynamic is used. Each item must expose
                    // sFileName, or binding fails at run time.
                    foreach (dynamic item in items)
                    {
                        GoogleDriveItemListView.Items.Add(new GoogleDriveItem()
                        {
                            str_FileName = item.sFileName
                        });
                    }
                    // Stored so that GoogleDriveBackupBtn_Click can compare the selection's size
                    // with the free disk space before starting.
                    lGoogleDriveCapacity = (long)googleWindow.GoogleDriveCapacity;
                    GoogleDriveAddFolderBtn.Content = "Google Drive (" + googleWindow.GDCapacity+")";
                    GoogleDriveAddFilesImageButton.Visibility = Visibility.Hidden;
                    CheckGoogleDriveBackupButtonEnable();
                }
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
        }


        /// <summary>
        /// when download finish, call this function
        /// </summary>
        public void GoogleDrivePlanFinish(List<File> backupFailList, List<string> backupDestination)
        {
            // Shows the final Google Drive state and, when items failed, asks whether to retry
            // them. The whole body runs on the UI thread, so the retry thread is started from
            // there. The thread that called this method then simply returns.
            Dispatcher.Invoke(() =>
            {
                timer.Stop();
                global_var.IsBackup = false;
                GoogleDriveDLCancelBtn.Visibility = Visibility.Collapsed;
                GoogleDriveExitBtn.Visibility = Visibility.Visible;
                // bGoogleDriveDownloadCancelled picks 0% and skips the completion analytics.
                // Otherwise 100% is shown and a completion event is sent.
                if (bGoogleDriveDownloadCancelled == true)
                {
                    GoogleDriveCopyProgress.SetPercent(0, setImmediately: true);
                    GoogleDriveProgressTB.Text = "0%";
                }
                else
                {
                    GoogleDriveCopyProgress.SetPercent(100, setImmediately: true);
                    GoogleDriveProgressTB.Text = "100%";
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Complete, Version_Current.ToString());
                    parameters.Add(EventParameter.Result, Result.GoogleDriveComplete);
                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                }
                GoogleDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.LCompleted;
                GoogleDriveFileProgressTB.Text = string.Format("{0}/{1}", d_CurrentDLCount, d_AllDLCount);
                GoogleDriveFileProgressFailTB.Text = string.Format("{0}", i_ErrorCount);

                GoogleDriveDownloadProcessGrid.Visibility = Visibility.Hidden;
                GoogleDriveDownloadFinishGrid.Visibility = Visibility.Visible;

                if (backupFailList.Count > 0)
                {
                    bool bRetry;
                    // The message is chosen by priority. An illegal destination path comes first,
                    // then a missing drive root, then a generic retry prompt. bCreateFolderFail is
                    // set again for every item, so it only reflects the last one processed.
                    if (bCloudLegalPath == false)
                    {
                        bRetry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.MSG_CannotUseSpecialCharInPath + ", " + Win_Elite_App.Resources.Resources.LRetry);
                    }
                    else if (bCreateFolderFail == true)
                    {
                        bRetry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.MSG_CannotBeDestination + ", " + Win_Elite_App.Resources.Resources.LRetry);
                    }
                    else
                    {
                        bRetry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.LRetry);
                    }
                    if (bRetry)
                    {
                        // The previous file list and counters are cleared before the retry thread
                        // starts, because DownloadGoogleDriveFail rebuilds them.
                        resetAllUI();
                        GoogleDriveDLCancelBtn.Visibility = Visibility.Visible;
                        GoogleDriveExitBtn.Visibility = Visibility.Collapsed;
                        // The retry downloads only the failed files, to the destinations recorded
                        // for them. The thread is kept in t_CurrentDLThread like the original
                        // download thread.
                        Thread DownloadGoogleDriveFailThread = new Thread(() => DownloadGoogleDriveFail(backupFailList, backupDestination));
                        t_CurrentDLThread = DownloadGoogleDriveFailThread;
                        DownloadGoogleDriveFailThread.Start();
                    }
                    else
                    {
                        if (!bRetry)
                        {
                            // Declining the retry only confirms completion and stops the progress
                            // ring. The failed items are not downloaded.
                            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LDone);
                            PRingGoogle.IsActive = false;
                        }                      
                    }
                }
                else
                {
                    PRingGoogle.IsActive = false;                   
                }              
            });
            AppLog.LogPN("Cloud:GoogleDriveDownload", Win_Elite_App.Resources.Resources.LDone.ToString());
        }


        /// <summary>
        /// DownloadGoogleDriveFail sets d_AllDLCount from the count of GoogleFileStructList after
        /// refilling it, so the list is emptied first.
        /// </summary>
        public void resetAllUI()
        {
            Dispatcher.Invoke(() =>
            {
                GoogleDriveFileProgressTB.Text = "";
                GoogleFileStructList.Clear();
                GoogleDriveCopyProgress.Value = 0;
            });
        }
        /// <summary>
        /// when download finish, call this function
        /// </summary>
        public void GoogleDrivePlanFinish()
        {
            // Parameterless finish for Google Drive. It always shows 100% with labelled counters,
            // and unlike the overload above it does not reset global_var.IsBackup, stop the
            // progress ring or offer a retry.
            Dispatcher.Invoke(() =>
            {
                timer.Stop();
                GoogleDriveDLCancelBtn.Visibility = Visibility.Collapsed;
                GoogleDriveExitBtn.Visibility = Visibility.Visible;
                GoogleDriveCopyProgress.SetPercent(100, setImmediately: true);
                GoogleDriveProgressTB.Text = "100%";
                GoogleDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.LCompleted;
                GoogleDriveFileProgressTB.Text = string.Format("{0}/{1}" + Win_Elite_App.Resources.Resources.LFilecounter, d_CurrentDLCount, d_AllDLCount);
                GoogleDriveFileProgressFailTB.Text = string.Format("{0}" + Win_Elite_App.Resources.Resources.LFailed, i_ErrorCount);

                GoogleDriveDownloadProcessGrid.Visibility = Visibility.Hidden;
                GoogleDriveDownloadFinishGrid.Visibility = Visibility.Visible;
            });
            AppLog.LogPN("Cloud:GoogleDriveDownload", Win_Elite_App.Resources.Resources.LDone.ToString());
        }

        /// <summary>
        /// call this function when  update download status
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="percent"></param>
        public void GoogleDriveUpdateUI(string filename, double percent, string remaintime)
        {
            // The file name and remaining time are always updated. The bar and counters change
            // only while percent is below 100. There is no lower bound, unlike DropboxUpdateUI.
            Dispatcher.Invoke(() =>
            {
                GoogleDrivePlanNameTB.Text = filename;
                GoogleDriveTimeLeftTB.Text = remaintime;
                if (percent < 100)
                {
                    GoogleDriveCopyProgress.SetPercent(percent);
                    GoogleDriveProgressTB.Text = ((int)percent).ToString() + "%";
                    GoogleDriveCopyProgress.Refresh();
                    GoogleDriveFileProgressTB.Text = string.Format("{0}/{1}" + Win_Elite_App.Resources.Resources.LFilecounter + ", {2}" + Win_Elite_App.Resources.Resources.LFailed, d_CurrentDLCount, d_AllDLCount, i_ErrorCount);

                }
            });
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. It turns the selected rows into Drive File objects,
        /// expands them into GoogleFileStructList and checks name lengths before any download
        /// starts.
        /// </summary>
        void googleDriveBackupDoWork(object sender, DoWorkEventArgs e)
        {
            IList items = (IList)e.Argument;           
            // BeginInvoke is used because this method is not on the UI thread. The button stays
            // disabled and the busy indicator stays on until googleDriveBackupAfterWork undoes
            // both.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                GoogleDriveBackupButton.IsEnabled = false;
                LoadingIndicatorGoogleDrive.IsBusy = true;
            }));
            TempGFileList = new List<File>();
            // Every selected item must be a GoogleFileItem, or the cast throws. The exception then
            // reaches googleDriveBackupAfterWork as e.Error.
            foreach (GoogleFileItem item in items)
            {
                TempGFileList.Add(item.GFile);
            }
            string locationPath = string.Empty;
            // The window's current path wins. The path saved when the dialog closed is used only
            // when the window has none.
            if (googleWindow.Paths == null)
            {
                locationPath = tempPathGoogle;
            }
            else
            {
                locationPath = googleWindow.Paths;
            }
            GetAllGoogleDownloadGF(TempGFileList, locationPath);
            string sname = "";
            foreach (var a in GoogleFileStructList)
            {
                // Splits each local path into its parts and keeps any longer than 255 characters.
                // For example, "D:\Backup\<300-char name>\a.txt" yields the 300-character part.
                var longfnames = a.GFilePath.Split(Path.DirectorySeparatorChar).Where(p => p.Length > 255);
                if (longfnames.Count() > 0)
                {
                    sname = longfnames.FirstOrDefault();
                    // Invoke blocks the worker until the user closes the message. Only the first
                    // long name found is reported.
                    Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", sname + " File / Folder name is more than 255 characters"));
                    // Marks the job as cancelled, so the completion handler does not start a
                    // download.
                    e.Cancel = true;
                    return;
                }
            }           
        }

        /// <summary>
        /// The worker's result is handled on the UI thread. The button and indicator are restored
        /// in every case. An error is only logged, and a cancelled job stops here. Otherwise the
        /// page switches to progress and the download thread starts.
        /// </summary>
        void googleDriveBackupAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                GoogleDriveBackupButton.IsEnabled = true;
                LoadingIndicatorGoogleDrive.IsBusy = false;
                if (e.Error != null)
                {
                    AppLog.LogEX("googleDriveBackupDoWork Exception", e.Error.ToString());
                    return;
                }
                if (e.Cancelled)
                {
                    return;
                }
                // The shared byte total starts at zero so that percentages and time estimates
                // cover only this run.
                lGoogleDriveCapacityDownloaded = 0;
                ShowPageState((int)PageState.GoogleDriveDownloadPage);
                GoogleDriveDownloadProcessGrid.Visibility = Visibility.Visible;
                GoogleDriveDownloadFinishGrid.Visibility = Visibility.Hidden;
                GoogleDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.MSG_PleaseWaitForFileCalculationFinish;
                GoogleDriveFileProgressTB.Text = "";
                // s_DestPath is captured from the text box here, before the thread starts, and the
                // same path is shown on the progress page.
                s_DestPath = GoogleDriveDestTB.Text;
                GoogleDriveShowDestTB.Text = GoogleDriveDestTB.Text;
                // The download runs on a dedicated thread with the File list that
                // googleDriveBackupDoWork built. It is kept in t_CurrentDLThread.
                Thread DownloadRclonethread = new Thread(() => DownloadGoogleDrive(TempGFileList));
                t_CurrentDLThread = DownloadRclonethread;
                DownloadRclonethread.Start();
                PRingGoogle.IsActive = true;
                GoogleDriveDLCancelBtn.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// Sends analytics, then checks free space, the selected items and the destination in that
        /// order. Each check stops with a message. Otherwise the selection is expanded and checked
        /// on a BackgroundWorker.
        /// </summary>
        private void GoogleDriveBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive);
            AppLog.LogCrash("\r\n" + WhatEvent.Func_GoogleDrive);
            parameters.Add(EventParameter.Value, Value.CloudBackup);
            parameters.Add(EventParameter.Service, Service.GoogleDrive);
            GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);
            // Cleared at each start so that a cancel from an earlier run does not make this run
            // finish at 0%.
            bGoogleDriveDownloadCancelled = false;
            if (lGoogleDriveCapacity > lDiskCapacity)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoEnoughSpace);
                return;
            }
            if (GoogleDriveItemListView.Items.Count == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                return;
            }
            if (GoogleDriveDestTB.Text == "" || GoogleDriveDestTB.Text == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectDestinationFolder);
                return;
            }
            // Emptied here because GetAllGoogleDownloadGF fills this list again on the worker.
            GoogleFileStructList.Clear();

            IList items = null;
            // googleWindow has to exist here, which GoogleDriveAddFolderBtn_Click ensures. When
            // its selection is now empty, the items saved when the dialog closed are used.
            if (googleWindow.FileListView.SelectedItems.Count > 0)
            {
                items = googleWindow.FileListView.SelectedItems;
            }
            else
            {
                items = tempSelectedItemsGoogle;
            }
            backgroundWorkerGoogleDriveBackup = new BackgroundWorker();
            backgroundWorkerGoogleDriveBackup.DoWork += googleDriveBackupDoWork;
            backgroundWorkerGoogleDriveBackup.RunWorkerCompleted += googleDriveBackupAfterWork;
            backgroundWorkerGoogleDriveBackup.RunWorkerAsync(items);
        }

 /// <summary>
 /// Retry pass for items that failed earlier. It downloads each file by its DownloadUrl to the
 /// exact destination recorded for it and collects any new failures for GoogleDrivePlanFinish. It
 /// runs on its own thread and is started by GoogleDrivePlanFinish.
 /// </summary>
 public void DownloadGoogleDriveFail(List<File> GFileList, List<string> GFileDestionaiton)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StartTimer();
            }));
            string locationPath = string.Empty;
            if (googleWindow.Paths == null)
            {
                locationPath = tempPathGoogle;
            }
            else
            {
                locationPath = googleWindow.Paths;
            }
            // Refills GoogleFileStructList from the failed files. Entries are later paired by
            // position with GFileDestionaiton, so the two must line up in order and count.
            GetAllGoogleDownloadGF(GFileList, locationPath);
            d_AllDLCount = GoogleFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            // Reset to true for this pass. Any destination that fails bGoogleFolderPathLegal turns
            // it false, which picks the special-character message in GoogleDrivePlanFinish.
            bCloudLegalPath = true;

            // to record retry fail item
            List<File> backupFailList = new List<File>();
            List<string> backupDestination = new List<string>();
            var fileNumber = 0;
            foreach (var Gset in GoogleFileStructList)
            {
                // lGoogleDriveCapacityDownloaded is not reset here, so the percentage continues
                // from the total the earlier run reached.
                var spendTime = GoogleDriveDE.getRemainsTimeString(lGoogleDriveCapacityDownloaded);
                GoogleDriveUpdateUI(Gset.GFile.Title, (double)lGoogleDriveCapacityDownloaded / (double)lGoogleDriveCapacity * 100.00, spendTime);
                string DestFile = string.Empty;
                // The lookup sits outside the try. GFileDestionaiton needs at least as many
                // entries as GoogleFileStructList.
                DestFile = GFileDestionaiton[fileNumber];

                try
                {

                    global::Common.Common_Function _cmFunc = new global::Common.Common_Function();
                    if (_cmFunc.bGoogleFolderPathLegal(DestFile) == false)
                    {
                        bCloudLegalPath = false;
                    }
                    PathFormat pfPath;
                    // Windows limits an ordinary full path to 259 characters plus the terminator.
                    // Longer destinations, such as one of 300 characters, use AlphaFS's
                    // LongFullPath form.
                    if (DestFile.Length > 259)
                    {
                        pfPath = PathFormat.LongFullPath;
                    }
                    else
                    {
                        pfPath = PathFormat.FullPath;
                    }
                    FileInfo fileGDPath = new FileInfo(DestFile, pfPath);
                    // if folder not exist
                    bCreateFolderFail = false;
                    // A missing parent folder is created only when its drive root exists.
                    // Otherwise the flag is set and the download is still tried, and File.Create
                    // then fails into the catch below.
                    if (!Directory.Exists(fileGDPath.DirectoryName, pfPath))
                    {
                        if (Directory.Exists(Directory.GetDirectoryRoot(fileGDPath.DirectoryName, pfPath)))
                        {
                            Directory.CreateDirectory(fileGDPath.DirectoryName);
                        }
                        else
                        {
                            bCreateFolderFail = true;
                        }
                    }

                    // .Result blocks this thread until the HTTP stream is open. A failed request
                    // surfaces as AggregateException, which is caught below.
                    Stream ss = GoogleDriveWindow.GDService.DriveService.HttpClient.GetStreamAsync(Gset.GFile.DownloadUrl).Result;
                    using (System.IO.FileStream f = Alphaleonis.Win32.Filesystem.File.Create(DestFile))
                    {
                        ss.CopyTo(f);
                    }
                    // FileSize is nullable. If it has no value, .Value throws
                    // InvalidOperationException and the general catch records the item as failed.
                    lGoogleDriveCapacityDownloaded = lGoogleDriveCapacityDownloaded + Gset.GFile.FileSize.Value;
                    spendTime = GoogleDriveDE.getRemainsTimeString(lGoogleDriveCapacityDownloaded);
                    GoogleDriveUpdateUI(Gset.GFile.Title, (double)lGoogleDriveCapacityDownloaded / (double)lGoogleDriveCapacity * 100.00, spendTime);
                }
                catch (ThreadAbortException)
                {

                }

                catch (AggregateException ex)
                {
                    AppLog.LogEX("HttpRequestException Exception", ex.ToString() + "Gset.GFile.Title = " + Gset.GFile.Title);
                    i_ErrorCount++;
                    // The file and its destination are recorded together, keeping the positional
                    // pairing that a further retry relies on.
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(DestFile);
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("DownloadGoogleDrive Exception", Gset.GFile.Title + "  " + ex.ToString());
                    i_ErrorCount++;
                    backupFailList.Add(Gset.GFile);
                    backupDestination.Add(DestFile);
                }

                // Counts every processed item, failed or not. For example, 5 items with 2 failures
                // show 5/5 with 2 failed.
                d_CurrentDLCount++;
                fileNumber++;
            }

            // The new failures go to GoogleDrivePlanFinish, which can offer another retry. Retries
            // can chain until nothing fails or the user declines.
            GoogleDrivePlanFinish(backupFailList, backupDestination);
        }
        #endregion
    }
}
