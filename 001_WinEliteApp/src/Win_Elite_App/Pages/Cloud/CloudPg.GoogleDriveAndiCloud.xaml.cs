/*
 * Downloads the files the user picked from Google Drive or iCloud Drive into a local destination
 * folder, with progress, cancel, failure tracking and an offer to retry. For Google Drive,
 * GetAllGoogleDownloadGF walks the chosen items through the Drive v2 API and fills
 * GoogleFileStructList with each file and its relative folder path. DownloadGoogleDrive then
 * streams every entry to s_DestPath in 1 MiB chunks and hands its failures to
 * GoogleDrivePlanFinish. For iCloud, the backup button starts a BackgroundWorker whose
 * ProcessItemsRecursively fills downloadFileList with download URLs. When it completes, a
 * dedicated thread runs DownloadiCloudDrive, which ends in iCloudPlanFinish, and that can start
 * another thread over the failed files. Both services share _cts, s_DestPath, lDiskCapacity, the
 * counters d_AllDLCount, d_CurrentDLCount and i_ErrorCount, and the tracking parameters; each
 * cancel button cancels _cts, and each download loop replaces it once it observes the cancel.
 */
using Alphaleonis.Win32.Filesystem;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Drive.v2.Data;

using Common;

using Win_Elite_App.Resources;

using System.Reflection;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// Interaction logic for CloudPg.xaml
    /// </summary>
    public partial class CloudPg : UserControl
    {
        /// <summary>
        /// Downloads every entry of GoogleFileStructList, so GetAllGoogleDownloadGF must have
        /// filled that list first. Each file gets a retry loop that allows up to three attempts
        /// when the error message contains "403". Any other failure is logged, counted and queued
        /// for the retry offer, and the loop moves on to the next file. A cancel ends the whole
        /// run. GoogleDrivePlanFinish runs after a normal end and after a cancel, and it receives
        /// the failed files and their destinations.
        /// </summary>
        public async Task DownloadGoogleDrive(List<Google.Apis.Drive.v2.Data.File> GFileList)
        {
            // This local version is only used as a prefix for the failure labels sent to the
            // trackers below.
            Assembly assembly = Assembly.GetExecutingAssembly();
            var Version_Current = assembly.GetName().Version;
            // The estimator is built from the picker window's total size and is later given the
            // running byte total, which lets it produce the remaining-time text.
            this.GoogleDriveDE = new DownloadEstimator(googleWindow.GoogleDriveCapacity);
            // BeginInvoke queues the timer start on the UI thread without waiting for it to run.
            Dispatcher.BeginInvoke(new Action(() => StartTimer()));

            // The total comes from GoogleFileStructList, the same list the loop walks, so the
            // "n/total" counter matches the loop.
            d_AllDLCount = GoogleFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            // This flag is only ever set to false during the run. After one file ends with an
            // illegal path, every later failure in the same run is reported with the
            // special-character label.
            bCloudLegalPath = true;

            // These two lists are parallel: the file at index i failed while being written to the
            // destination at index i.
            List<Google.Apis.Drive.v2.Data.File> backupFailFile = new List<Google.Apis.Drive.v2.Data.File>();
            List<string> backupFailDestination = new List<string>();

            // Invoke blocks until the UI thread has hidden the special-folder panel. A file with a
            // replaced path makes the panel visible again.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                GoogleDriveSpecialFolderPanel.Visibility = System.Windows.Visibility.Hidden;
                GoogleDriveShowSpecialDestTB.Text = "";
            }));

            try
            {
                // Counts attempts whose destination path passed the legality check, including
                // repeat attempts. It is only compared with zero after the loop.
                int normalFolder = 0;

                foreach (GoogleDownlodItemSet Gset in GoogleFileStructList)
                {
                    // The remaining time is computed once per file and reused for every chunk
                    // update of that file.
                    string sRemainTime = GoogleDriveDE.getRemainsTimeString(this.lGoogleDriveCapacityDownloaded);
                    // Overall percent from whole files already done. For example, 50 MB done of
                    // 200 MB gives 50 / 200 * 100 = 25.0.
                    this.GoogleDriveUpdateUI(Gset.GFile.Title, (double)this.lGoogleDriveCapacityDownloaded / (double)this.lGoogleDriveCapacity * 100.0, sRemainTime);
                    // This is declared outside the retry loop so the catch blocks can still see
                    // which destination failed. It stays empty if building the path threw first.
                    string DestFile = string.Empty;
                    int retryCount = 0;

                    // Leaves by break on success or on a final failure, or continues to try the
                    // same file again after a 403.
                    while (true)
                    {
                        try
                        {
                            // An empty relative path means the file sat directly among the
                            // selected items, so it is written straight into s_DestPath.
                            if (Gset.GFilePath.Equals(""))
                                DestFile = System.IO.Path.Combine(s_DestPath, Gset.GFile.Title);
                            else
                            {
                                // GetAllGoogleDownloadGF builds paths as PATH + "\" + title, so a
                                // top-level folder gets a leading backslash. Trimming it keeps the
                                // combine relative to s_DestPath; for example "\Photos\Trip"
                                // becomes s_DestPath\Photos\Trip\title.
                                string SubPath = Gset.GFilePath.Trim('\\');
                                DestFile = Alphaleonis.Win32.Filesystem.Path.Combine(s_DestPath, SubPath, Gset.GFile.Title);
                            }

                            Common_Function clsCom = new Common_Function();
                            // When the path fails the legality check, ReplaceDestPath rewrites
                            // DestFile in place and hands back a path that is shown in the
                            // special-folder panel.
                            if (!clsCom.bGoogleFolderPathLegal(DestFile))
                            {
                                string specialPath = "";
                                clsCom.ReplaceDestPath(ref DestFile, ref specialPath);
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    GoogleDriveSpecialFolderPanel.Visibility = System.Windows.Visibility.Visible;
                                    GoogleDriveShowSpecialDestTB.Text = specialPath;
                                }));
                            }
                            else
                            {
                                normalFolder++;
                            }

                            // The containment check runs after any path replacement. A refusal
                            // throws into the general catch below, where the file is counted as
                            // failed but not queued for the retry.
                            if (!IsWithinFolder(s_DestPath, DestFile))
                            {
                                throw new InvalidOperationException("Destination path is outside the selected folder: " + Gset.GFile.Title);
                            }

                            // The path is checked a second time, now on the possibly replaced
                            // DestFile. Failing again marks the run as containing special path
                            // characters.
                            if (!clsCom.bGoogleFolderPathLegal(DestFile))
                            {
                                bCloudLegalPath = false;
                            }

                            // Paths longer than 259 characters go past the classic Windows
                            // 260-character limit (the limit counts the terminator), so AlphaFS is
                            // told to use its long-path form.
                            Alphaleonis.Win32.Filesystem.PathFormat pf = DestFile.Length > 259 ? PathFormat.LongFullPath : PathFormat.FullPath;

                            FileInfo file = new FileInfo(DestFile, pf);
                            // Reset on every attempt. It is set only when the drive root of the
                            // target folder is missing, in which case no folder is created and
                            // File.Create below throws into the catch.
                            bCreateFolderFail = false;
                            if (!Directory.Exists(file.DirectoryName, pf))
                            {
                                if (Directory.Exists(Directory.GetDirectoryRoot(file.DirectoryName, pf)))
                                {
                                    // CreateDirectory creates every missing level of the folder
                                    // chain at once.
                                    Directory.CreateDirectory(file.DirectoryName);
                                }
                                else
                                {
                                    bCreateFolderFail = true;
                                }
                            }

                            // One 1 MiB buffer is allocated per attempt and reused for every chunk
                            // of the file.
                            byte[] buffer = new byte[1024 * 1024];

                            var FileUpDate = Gset.GFile.FileSize.Value;
                            string combineURL = string.Empty;
                            // The first attempt uses the file's own DownloadUrl. After a 403, the
                            // URL is built from the GoogleDriveFilesUrl app setting, the file id
                            // and "?alt=media".
                            if (retryCount > 0)
                            {
                                combineURL = System.Configuration.ConfigurationManager.AppSettings["GoogleDriveFilesUrl"] + Gset.GFile.Id + "?alt=media";
                            }
                            else
                            {
                                combineURL = Gset.GFile.DownloadUrl;
                            }


                            // The transfer runs on a thread-pool thread. Passing the token means a
                            // run that is already cancelled never starts the task, and awaiting it
                            // then throws OperationCanceledException. Await rethrows the task's
                            // own exception instead of an AggregateException.
                            await System.Threading.Tasks.Task.Run(async () =>
                            {
                                // The request goes through the Drive service's own HttpClient. The
                                // token is not passed here, so a cancel is only seen between
                                // chunks.
                                using (System.IO.Stream stream = await GoogleDriveWindow.GDService.DriveService.HttpClient.GetStreamAsync(combineURL))
                                {
                                    // File.Create overwrites any existing file with the same name
                                    // at the destination.
                                    using (System.IO.FileStream fileStream = Alphaleonis.Win32.Filesystem.File.Create(DestFile))
                                    {
                                        int read = stream.Read(buffer, 0, buffer.Length);
                                        double percent = 0.0;
                                        while (read > 0)
                                        {
                                            _cts.Token.ThrowIfCancellationRequested();
                                            fileStream.Write(buffer, 0, read);
                                            // This uses integer long arithmetic, so the percent is
                                            // truncated to a whole number. For example, 30 MB done
                                            // plus 5 MB written of 140 MB gives 100 * 35 / 140 =
                                            // 25. A zero capacity throws DivideByZeroException,
                                            // which lands in the general catch as a file failure.
                                            percent = 100L * (this.lGoogleDriveCapacityDownloaded + fileStream.Length) / this.googleWindow.GoogleDriveCapacity;
                                            this.GoogleDriveUpdateUI(Gset.GFile.Title, percent, sRemainTime);
                                            read = stream.Read(buffer, 0, buffer.Length);
                                        }
                                    }
                                    return "success";
                                }
                            }, _cts.Token);

                            // The whole file size is added only after the file finished writing.
                            // FileSize is nullable, and if it has no value, .Value throws here.
                            this.lGoogleDriveCapacityDownloaded += Gset.GFile.FileSize.Value;

                            sRemainTime = GoogleDriveDE.getRemainsTimeString(this.lGoogleDriveCapacityDownloaded);
                            this.GoogleDriveUpdateUI(Gset.GFile.Title, (double)this.lGoogleDriveCapacityDownloaded / (double)this.lGoogleDriveCapacity * 100.0, sRemainTime);

                            break;
                        }
                        catch (ThreadAbortException) { }
                        catch (OperationCanceledException)
                        {
                            // Undoes the cancel handler's disabled button and visible spinner,
                            // then rethrows. The outer catch then ends the whole loop, so
                            // d_CurrentDLCount is not increased for this file.
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                GoogleDriveBackupButton.IsEnabled = true;
                                gdSpinner.Visibility = System.Windows.Visibility.Collapsed;
                            }));
                            throw;
                        }
                        catch (AggregateException e)
                        {
                            // A 403 in the message allows two more attempts of the same file
                            // through the alternate URL. Attempts 1 to 3 end on retryCount 0, 1
                            // and 2; a third 403 is treated as a final failure.
                            if (e.Message.Contains("403") && retryCount < 2)
                            {
                                retryCount++;
                                continue;
                            }
                            else
                            {
                                AppLog.LogEX("HttpRequestException Exception", e.ToString() + "Gset.GFile.Title = " + Gset.GFile.Title);
                                i_ErrorCount++;
                                // A failed file is kept for the retry offered at the finish, unless
                                // its destination is unknown or was refused as outside the folder.
                                if (DestFile != "" && IsWithinFolder(s_DestPath, DestFile))
                                {
                                    backupFailFile.Add(Gset.GFile);
                                    backupFailDestination.Add(DestFile);
                                }
                                // The special-character label is used when any file in this run
                                // ended with an illegal path, not only this one.
                                if (!bCloudLegalPath)
                                {
                                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Fail, LimitByteLength(Version_Current.ToString() + "-Contains Special Path Character-" + e.Message, 500));
                                    AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Fail + ": " + "Contains Special Path Character-" + e.Message);

                                    // parameters is the same shared object used by every tracker
                                    // call in this class, and each final failure adds its result
                                    // and reason to it again.
                                    parameters.Add(EventParameter.Result, Result.GoogleDriveFail);
                                    parameters.Add(EventParameter.Reason, "GoogleDrive-" + LimitByteLength("Contains Special Path Character-" + e.Message, 500));
                                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                                    // Ends the retry loop only; the outer foreach continues with
                                    // the next file.
                                    break;
                                }
                                else
                                {
                                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Fail, LimitByteLength(Version_Current.ToString() + "-" + e.Message, 500));
                                    AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Fail + ": " + e.Message);

                                    parameters.Add(EventParameter.Result, Result.GoogleDriveFail);
                                    parameters.Add(EventParameter.Reason, "GoogleDrive-" + LimitByteLength(e.Message, 500));
                                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (e.Message.Contains("403") && retryCount < 2)
                            {
                                retryCount++;
                                continue;
                            }
                            else
                            {
                                AppLog.LogEX("DownloadGoogleDrive Exception", Gset.GFile.Title + "  " + e.ToString());
                                i_ErrorCount++;
                                // A failed file is kept for the retry offered at the finish, unless
                                // its destination is unknown or was refused as outside the folder.
                                if (DestFile != "" && IsWithinFolder(s_DestPath, DestFile))
                                {
                                    backupFailFile.Add(Gset.GFile);
                                    backupFailDestination.Add(DestFile);
                                }
                                if (!bCloudLegalPath)
                                {
                                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Fail, LimitByteLength(Version_Current.ToString() + "-Contains Special Path Character-" + e.Message, 500));
                                    AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Fail + ": " + "Contains Special Path Character-" + e.Message);

                                    parameters.Add(EventParameter.Result, Result.GoogleDriveFail);
                                    parameters.Add(EventParameter.Reason, "GoogleDrive-" + LimitByteLength("Contains Special Path Character-" + e.Message, 500));
                                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                                    break;
                                }
                                else
                                {
                                    // The same long-path rule as above is applied to rebuild the
                                    // folder name of the failed destination.
                                    Alphaleonis.Win32.Filesystem.PathFormat pf = DestFile.Length > 259 ? PathFormat.LongFullPath : PathFormat.FullPath;

                                    // Trackers are only notified when the destination folder
                                    // exists. A failure with a missing folder, such as a missing
                                    // drive root, is logged and counted but not tracked.
                                    if (Directory.Exists(new FileInfo(DestFile, pf).DirectoryName, pf))
                                    {
                                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Fail, LimitByteLength(Version_Current.ToString() + "-" + e.Message, 500));
                                        AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Fail + ": " + e.Message);

                                        parameters.Add(EventParameter.Result, Result.GoogleDriveFail);
                                        parameters.Add(EventParameter.Reason, "GoogleDrive-" + LimitByteLength(e.Message, 500));
                                        GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // Counts every file that was handled, whether it succeeded or failed.
                    d_CurrentDLCount++;
                }

                // When no attempt had a legal path, nothing was written to the normal location, so
                // the normal-folder panel is collapsed.
                if (normalFolder == 0)
                {
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        GoogleDriveNormalFolderPanel.Visibility = System.Windows.Visibility.Collapsed;
                        GoogleDriveShowDestTB.Text = "";
                    }));
                }

            }
            catch (OperationCanceledException)
            {
                // A cancelled CancellationTokenSource cannot be reset, so a fresh one is needed
                // for the next run.
                _cts = new CancellationTokenSource();
            }

            AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Complete);
            // Runs after a normal end and after a cancel, and receives the parallel failure lists
            // for the retry offer.
            GoogleDrivePlanFinish(backupFailFile, backupFailDestination);
            GoogleDriveDE.Reset();

        }

      
       
        /// <summary>
        /// Both paths are made absolute first, and the base gets exactly one trailing backslash.
        /// With base "D:\Backup", "D:\Backup\a.txt" passes, while "D:\BackupOld\a.txt" and
        /// "D:\Backup\..\x.txt" (which resolves to "D:\x.txt") fail. The base folder itself also
        /// fails, because it lacks the trailing separator. The comparison ignores case and uses
        /// ordinal rules.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string root = Alphaleonis.Win32.Filesystem.Path.GetFullPath(baseFolder).TrimEnd('\\') + "\\";
            string full = Alphaleonis.Win32.Filesystem.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursive depth-first walk. Each folder is listed through a synchronous, blocking
        /// Files.List call, and each file that has a DownloadUrl is appended to
        /// GoogleFileStructList with PATH as its relative folder. Nothing here clears that list.
        /// </summary>
        public void GetAllGoogleDownloadGF(List<Google.Apis.Drive.v2.Data.File> GFList, string PATH)
        {
            foreach (Google.Apis.Drive.v2.Data.File item in GFList)
            {
                //如果是資料夾，要往下找資料夾中的檔案
                if (item.MimeType == "application/vnd.google-apps.folder")
                {
                    Google.Apis.Drive.v2.FilesResource.ListRequest listRequest = GoogleDriveWindow.GDService.DriveService.Files.List();
                    // The Drive v2 query selects the direct children of this folder that are not
                    // in the trash.
                    string q = string.Format("'{0}' in parents and trashed=false", item.Id);
                    listRequest.Q = q;

                    var PathFileItem = new List<Google.Apis.Drive.v2.Data.File>();
                    // Execute blocks for each page. The loop below follows NextPageToken until it
                    // is null, so folders with more children than one page are read completely.
                    Google.Apis.Drive.v2.Data.FileList fileList = listRequest.Execute();
                    while (fileList.Items != null)
                    {
                        foreach (Google.Apis.Drive.v2.Data.File file in fileList.Items.ToList())
                        {
                            // Only subfolders and files with a DownloadUrl are kept for the next
                            // level; other entries are skipped.
                            if (file.DownloadUrl != null || file.MimeType == "application/vnd.google-apps.folder")
                            {
                                PathFileItem.Add(file);
                            }
                        }

                        if (fileList.NextPageToken == null) break;
                        listRequest.PageToken = fileList.NextPageToken;
                        fileList = listRequest.Execute();
                    }

                    // TrimEnd removes every trailing backslash, so a single "\" is put between
                    // PATH and the title. Starting from an empty PATH, folder "Photos" gets
                    // "\Photos", and its subfolder "Trip" gets "\Photos\Trip".
                    if (!string.IsNullOrEmpty(PATH))
                    {
                        if (PATH.Substring(PATH.Length - 1, 1) == "\\")
                        {
                            PATH = PATH.TrimEnd('\\');
                        }
                    }

                    GetAllGoogleDownloadGF(PathFileItem, PATH + "\\" + item.Title);
                }
                else
                {
                    // Files without a DownloadUrl are dropped at this level as well.
                    if (item.DownloadUrl != null)
                    {
                        GoogleFileStructList.Add(new GoogleDownlodItemSet() { GFile = item, GFilePath = PATH });
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick a destination folder, starting from the current text. Cancelling the
        /// dialog returns without changing anything or re-checking the backup button.
        /// </summary>
        private void GoogleDriveSelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog();
            folderDialog.Multiselect = false;
            folderDialog.IsFolderPicker = true;
            folderDialog.InitialDirectory = this.GoogleDriveDestTB.Text;
            CommonFileDialogResult dialogResult = folderDialog.ShowDialog();
            if (dialogResult != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (folderDialog.FileName != null)
            {
                // FileInfo normalizes the chosen path into a full path before it is shown and used
                // as the destination.
                FileInfo fi = new FileInfo(folderDialog.FileName);
                GoogleDriveDestTB.Text = fi.FullName;

                // The free-space check takes the first character as the drive letter. A UNC path
                // starting with "\\" gives no drive name, so no free space is shown for it.
                DriveInfo DstDrive = char.IsLetter(GoogleDriveDestTB.Text, 0) ? new DriveInfo(GoogleDriveDestTB.Text.Substring(0, 1)) : null;
                if (DstDrive != null && DstDrive.IsReady)
                {
                    // The free space is kept in lDiskCapacity, which the iCloud picker also
                    // writes.
                    lDiskCapacity = DstDrive.AvailableFreeSpace;
                    string readableText = SizeConverter.GetBytesReadable(lDiskCapacity);
                    GoogleDriveSelectDestBtnText.Text = " (" + readableText + ")";
                }
                // Hides the picker's image button once a folder has been chosen.
                GoogleDriveSelectDestImageButton.Visibility = Visibility.Hidden;
            }

            CheckGoogleDriveBackupButtonEnable();
        }

        /// <summary>
        /// Only signals the token. The download loop sees it at its next chunk, re-enables the
        /// button, hides the spinner and runs GoogleDrivePlanFinish. Until then, the button stays
        /// disabled and the spinner shows.
        /// </summary>
        private void GoogleDriveDLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            bGoogleDriveDownloadCancelled = true;
            this.ShowPageState((int)PageState.GoogleDrivePage);
            // This handler already runs on the UI thread, so Invoke executes the action right
            // away.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                GoogleDriveBackupButton.IsEnabled = false;
                gdSpinner.Visibility = System.Windows.Visibility.Visible;
            }));
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDrive_Cancel, Version_Current.ToString());
            AppLog.LogCrash(WhatEvent.Func_GoogleDrive_Cancel);

            parameters.Add(EventParameter.Result, Result.GoogleDriveCancel);
            GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
        }

        /// <summary>
        /// Returns to the first page and resets the progress bar, the percent text and the
        /// cancel/exit buttons for the next run.
        /// </summary>
        private void GoogleDriveExitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPageState((int)PageState.FirstPage);
            ProgressBarExtensions.SetPercent(this.GoogleDriveCopyProgress, 0.00, true);
            this.GoogleDriveProgressTB.Text = "0%";
            GoogleDriveDLCancelBtn.Visibility = Visibility.Visible;
            GoogleDriveExitBtn.Visibility = Visibility.Collapsed;
        }

        private void GoogleDriveShowDestTB_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Shows the destination text in blue on hover, like a link. MouseLeave restores the
            // grey colour.
            GoogleDriveShowDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#007aff");
        }

        /// <summary>
        /// Opens the shown destination folder with Process.Start, but only if that folder exists.
        /// </summary>
        private void GoogleDriveShowDestTB_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string TSpath = GoogleDriveShowDestTB.Text;

            if (Directory.Exists(TSpath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = TSpath
                });
            }
        }

        private void GoogleDriveShowDestTB_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            GoogleDriveShowDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#333333");
        }

        /// <summary>
        /// Same action as clicking the destination text: the folder is opened only if it exists.
        /// </summary>
        private void GoogleDriveDestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {
            string TSpath = GoogleDriveShowDestTB.Text;

            if (Directory.Exists(TSpath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = TSpath
                });
            }
        }

        private void GoogleDriveSpecialDestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The same hover colouring as the normal destination text, applied to the special-path
        /// text.
        /// </summary>
        private void GoogleDriveShowSpecialDestTB_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            GoogleDriveShowSpecialDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#007aff");
        }

        /// <summary>
        /// Opens the special destination path shown after a path replacement, only if it exists.
        /// </summary>
        private void GoogleDriveShowSpecialDestTB_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string TSpath = GoogleDriveShowSpecialDestTB.Text;

            if (Directory.Exists(TSpath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = TSpath
                });
            }
        }

        private void GoogleDriveShowSpecialDestTB_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            GoogleDriveShowSpecialDestTB.Foreground = (Brush)new BrushConverter().ConvertFrom("#333333");
        }

        /// <summary>
        /// Shows the iCloud picker as a modal dialog over the main window, and only when a web
        /// connection is available. On OK, the list view is rebuilt from the picker's selection.
        /// </summary>
        private void iCloudAddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.CheckWebConnection())
            {
                this.iCloudDriveWindow = new iCloudDriveWindow();
                this.iCloudDriveWindow.Owner = Application.Current.MainWindow;
                this.iCloudDriveWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                this.iCloudDriveWindow.ShowDialog();

                if (this.iCloudDriveWindow.DialogResult.GetValueOrDefault())
                {
                    iCloudItemListView.Items.Clear();
                    System.Collections.IList tempFileArray = this.iCloudDriveWindow.FileListView.SelectedItems;
                    // The selection and paths are kept in fields so the backup button can use them
                    // when the picker's own selection is empty.
                    tempSelectedItemsIcloud = tempFileArray;
                    tempPathIcloud = this.iCloudDriveWindow.Paths;
                    // Selected items are read through dynamic, so each one needs name and docwsid
                    // members or the binding throws at run time.
                    foreach (dynamic str in tempFileArray)
                    {
                        iCloudItemListView.Items.Add(new iCloudDriveItem() { str_FileName = str.name, str_ID = str.docwsid });
                    }

                    // The picker's total size later drives the iCloud progress percent and
                    // remaining-time estimate.
                    liCloudDriveCapacity = (long)this.iCloudDriveWindow.iCloudCapacity;
                    this.iCloudAddFolderBtn.Content = "iCloud Drive (" + this.iCloudDriveWindow.iCloudCapacityString + ")";

                    iCloudAddFilesImageButton.Visibility = Visibility.Hidden;
                    CheckiCloudDriveBackupButtonEnable();
                }
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
        }
        /// <summary>
        /// Same flow as the Google Drive picker, including the check that the first character is a
        /// drive letter. The free space goes into the shared lDiskCapacity.
        /// </summary>
        private void iCloudSelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog();
            folderDialog.Multiselect = false;
            folderDialog.IsFolderPicker = true;
            folderDialog.InitialDirectory = this.iCloudDestTB.Text;
            CommonFileDialogResult dialogResult = folderDialog.ShowDialog();
            if (dialogResult != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (folderDialog.FileName != null)
            {
                FileInfo fi = new FileInfo(folderDialog.FileName);
                iCloudDestTB.Text = fi.FullName;

                DriveInfo DstDrive = char.IsLetter(iCloudDestTB.Text, 0) ? new DriveInfo(iCloudDestTB.Text.Substring(0, 1)) : null;
                if (DstDrive != null && DstDrive.IsReady)
                {
                    lDiskCapacity = DstDrive.AvailableFreeSpace;
                    string readableText = SizeConverter.GetBytesReadable(lDiskCapacity);
                    iCloudSelectDestBtnText.Text = " (" + readableText + ")";
                }
                iCloudSelectDestImageButton.Visibility = Visibility.Hidden;
            }

            CheckiCloudDriveBackupButtonEnable();
        }
        /// <summary>
        /// The backup button is enabled only when a destination is set and at least one item is
        /// listed.
        /// </summary>
        private void CheckiCloudDriveBackupButtonEnable()
        {
            if ((this.iCloudDestTB.Text != null && this.iCloudDestTB.Text != "") && (iCloudItemListView.Items != null) && (iCloudItemListView.Items.Count != 0))
            {
                this.iCloudBackupButton.IsEnabled = true;
            }
            else
            {
                this.iCloudBackupButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. It rebuilds the three iCloud lists and resolves
        /// every selected item into downloadFileList.
        /// </summary>
        private void iCloudBackupDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.Collections.IList iCloudFileList = (System.Collections.IList)e.Argument;
            downloadFileList = new List<iCloudDownload>();
            downloadFailList = new List<iCloudDownload>();
            downloadRetryList = new List<iCloudDownload>();

            // When the picker window has no paths, the paths saved when items were last added are
            // used instead.
            if (this.iCloudDriveWindow.Paths == null)
            {
                iCloudDownloadPath = tempPathIcloud;
            }
            else
            {
                iCloudDownloadPath = this.iCloudDriveWindow.Paths;
            }

            List<iCloudFileItem> listICloudFileList = new List<iCloudFileItem>();
            foreach (var item in iCloudFileList)
            {
                // A direct cast, so every element must be an iCloudFileItem, or an
                // InvalidCastException ends the work.
                listICloudFileList.Add((iCloudFileItem)item);
            }

            ProcessItemsRecursively(listICloudFileList, iCloudDownloadPath);

            // Reset after the walk so the download starts its progress from zero bytes.
            liCloudDriveCapacityDownloaded = 0;
        }

        /// <summary>
        /// Depth-first walk over the selected iCloud items. A file or folder whose lookup fails is
        /// written to the console and queued without a URL, so its download fails and is counted.
        /// </summary>
        private void ProcessItemsRecursively(List<iCloudFileItem> items, string currentPath)
        {
            foreach (var item in items)
            {
                if (item.type == "FILE")
                {
                    try
                    {
                        // Blocks this worker thread until the URL lookup finishes. Entries are
                        // added in depth-first walk order, which is the order they will be
                        // downloaded in.
                        string url = IcloudDownloader.Instance.GetUrlFunc(item.docwsid, item.zone).GetAwaiter().GetResult();
                        iCloudDownload icd = new iCloudDownload();
                        icd.name = item.name;
                        icd.id = item.docwsid;
                        icd.path = currentPath;
                        icd.url = url;
                        icd.size = item.lsize;
                        downloadFileList.Add(icd);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Get File Fail (" + item.name + "): " + ex.Message);
                        downloadFileList.Add(new iCloudDownload() { name = item.name, id = item.docwsid, path = currentPath, size = item.lsize });
                    }
                }
                else if (item.type == "FOLDER")
                {
                    // Items whose type is neither "FILE" nor "FOLDER" are skipped without a
                    // record.
                    string sFolderPath = string.Empty;
                    try
                    {
                        // The folder's name becomes one more level under currentPath for
                        // everything inside it.
                        sFolderPath = System.IO.Path.Combine(currentPath, item.name);
                        List<iCloudFileItem> subItems = IcloudDownloader.Instance.GetFolderContents(item.drivewsid).GetAwaiter().GetResult();
                        ProcessItemsRecursively(subItems, sFolderPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Get Folder Fail (" + item.name + "): " + ex.Message);
                        // The failed folder is queued as a single entry with no size, so its
                        // contents are not listed and it fails as one download.
                        downloadFileList.Add(new iCloudDownload() { name = item.name, id = item.docwsid, path = currentPath });
                    }
                }
            }
        }
        /// <summary>
        /// Runs when the URL walk ends. It switches to the download page only when something is
        /// queued, copies the destination text into the shared s_DestPath, and starts
        /// DownloadiCloudDrive on a new thread.
        /// </summary>
        private void iCloudBackupAfterWork(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LoadingIndicatoricloud.IsBusy = false;
                this.iCloudBackupButton.IsEnabled = true;

                if (downloadFileList.Count > 0 || downloadFailList.Count > 0)
                    this.ShowPageState((int)PageState.iCloudDriveDownloadPage);

                this.iCloudDriveDownloadProcessGrid.Visibility = Visibility.Visible;
                this.iCloudDriveDownloadFinishGrid.Visibility = Visibility.Hidden;
                this.iCloudDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.MSG_PleaseWaitForFileCalculationFinish;
                this.iCloudDriveFileProgressTB.Text = "";
                s_DestPath = this.iCloudDestTB.Text;
                this.iCloudDriveShowDestTB.Text = s_DestPath;
                // A dedicated thread is used because DownloadiCloudDrive blocks on each request
                // and each write.
                t_CurrentDLThread = new Thread(() => DownloadiCloudDrive());
                t_CurrentDLThread.Start();
                this.PRingiCloud.IsActive = true;
                this.iCloudDriveDLCancelBtn.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// Checks that items and a destination are selected, then resolves URLs in the background
        /// before downloading. Clearing the cancel flag first keeps a finish screen from a new run
        /// showing 0%.
        /// </summary>
        private void iCloudBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            biCloudDriveDownloadCancelled = false;
            if (iCloudItemListView.Items.Count == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                return;
            }
            else
            {
                if (string.IsNullOrEmpty(this.iCloudDestTB.Text))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectDestinationFolder);
                    return;
                }
            }
            System.Collections.IList FilesToCopy = null;
            // Prefers the picker's current selection, and otherwise falls back to the selection
            // saved when items were added.
            if (this.iCloudDriveWindow.FileListView.SelectedItems.Count > 0)
            {
                FilesToCopy = this.iCloudDriveWindow.FileListView.SelectedItems;
            }
            else
            {
                FilesToCopy = tempSelectedItemsIcloud;
            }

            backgroundWorkeriCloudBackup = new System.ComponentModel.BackgroundWorker();
            backgroundWorkeriCloudBackup.DoWork += new System.ComponentModel.DoWorkEventHandler(iCloudBackupDoWork);
            backgroundWorkeriCloudBackup.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(iCloudBackupAfterWork);
            backgroundWorkeriCloudBackup.RunWorkerAsync(FilesToCopy);

            // The button stays disabled and the busy indicator shows until iCloudBackupAfterWork
            // runs.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.iCloudBackupButton.IsEnabled = false;
                LoadingIndicatoricloud.IsBusy = true;
            }));
        }

        /// <summary>
        /// Downloads each entry of downloadFileList to s_DestPath\path\name, one file at a time, and
        /// then always runs iCloudPlanFinish, also after a cancel. A failed file is counted and kept
        /// in downloadFailList for the retry, and the loop moves on to the next one.
        /// </summary>
        private void DownloadiCloudDrive()
        {
            iCloudDriveDE = new DownloadEstimator(liCloudDriveCapacity);
            // Invoke waits until the timer has started on the UI thread before downloading begins.
            Dispatcher.Invoke(new Action(() => StartTimer()));
            d_AllDLCount = downloadFileList.Count;
            d_CurrentDLCount = 0;
            i_ErrorCount = 0;
            // A new list is assigned instead of calling Clear(). On a retry, downloadFileList is
            // the previous downloadFailList, so clearing it would empty the loop below.
            downloadFailList = new List<iCloudDownload>();
            try
            {
                foreach (iCloudDownload item in downloadFileList)
                {
                    // liCloudDriveCapacityDownloaded is only reset in iCloudBackupDoWork, so a
                    // retry continues from the byte total of the earlier run.
                    string sRemainTime = iCloudDriveDE.getRemainsTimeString(liCloudDriveCapacityDownloaded);
                    // Starting with 100.0 makes the division floating point. For example, 25 MB
                    // done of 100 MB gives 25.0.
                    iCloudDriveUpdateUI(item.name, 100.0 * liCloudDriveCapacityDownloaded / liCloudDriveCapacity, sRemainTime);
                    try
                    {
                        // The file lands at s_DestPath, then the item's path, then its name.
                        // CreateDirectory adds every missing folder and does nothing when they
                        // exist.
                        string destFile = Path.Combine(s_DestPath, item.path, item.name);
                        Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                        // .Result blocks this thread and wraps request errors in
                        // AggregateException, which the general catch handles. An entry with no
                        // URL fails here.
                        using (System.IO.Stream stream = IcloudDownloader.Instance.Client.GetStreamAsync(item.url).Result)
                        using (System.IO.FileStream fileStream = Alphaleonis.Win32.Filesystem.File.Create(destFile))
                        {
                            byte[] buffer = new byte[1024 * 1024];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked once per chunk; a cancel leaves the partly written file.
                                _cts.Token.ThrowIfCancellationRequested();
                                fileStream.Write(buffer, 0, read);
                                iCloudDriveUpdateUI(item.name, 100.0 * (liCloudDriveCapacityDownloaded + fileStream.Length) / liCloudDriveCapacity, sRemainTime);
                            }
                        }
                        // The full item size is added only after the file has been written
                        // completely.
                        liCloudDriveCapacityDownloaded += item.size;
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown to the outer catch so the remaining files are skipped.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Each failed file is logged, counted, kept for the retry and reported to
                        // both trackers. Then the loop continues.
                        AppLog.LogEX("DownloadiCloudDrive Exception", item.name + "  " + ex.ToString());
                        i_ErrorCount++;
                        downloadFailList.Add(item);
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_iCloud_Fail, LimitByteLength(Version_Current.ToString() + "-" + ex.Message, 500));
                        AppLog.LogCrash(WhatEvent.Func_iCloud_Fail + ": " + ex.Message);
                        parameters.Add(EventParameter.Result, Result.iCloudFail);
                        parameters.Add(EventParameter.Reason, "iCloud-" + LimitByteLength(ex.Message, 500));
                        GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                    }
                    // Counts every file that was handled, failed ones included, but not the file
                    // that was cancelled.
                    d_CurrentDLCount++;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled token source stays cancelled, so the next run gets a new one.
                _cts = new CancellationTokenSource();
                // Re-enables the button that the cancel handler disabled.
                Dispatcher.Invoke(new Action(() => iCloudBackupButton.IsEnabled = true));
            }
            // Runs on this download thread; the method itself switches to the UI thread through
            // Invoke.
            iCloudPlanFinish();
            iCloudDriveDE.Reset();
        }

        /// <summary>
        /// Invoke blocks the download thread at each 1 MiB chunk until the UI has updated. At 100
        /// percent or more, only the name and time change, and the bar is left for iCloudPlanFinish
        /// to fill.
        /// </summary>
        public void iCloudDriveUpdateUI(string filename, double percent, string remaintime)
        {
            Dispatcher.Invoke(() =>
            {
                iCloudDrivePlanNameTB.Text = filename;
                iCloudDriveTimeLeftTB.Text = remaintime;
                if (percent < 100)
                {
                    iCloudDriveCopyProgress.SetPercent(percent);
                    iCloudDriveProgressTB.Text = ((int)percent).ToString() + "%";
                    iCloudDriveCopyProgress.Refresh();
                    // Shows "done/total" plus the failure count, using the resource labels for
                    // files and failures.
                    iCloudDriveFileProgressTB.Text = string.Format("{0}/{1}" + Win_Elite_App.Resources.Resources.LFilecounter + ", {2}" + Win_Elite_App.Resources.Resources.LFailed, d_CurrentDLCount, d_AllDLCount, i_ErrorCount);
                }
            });
        }

        /// <summary>
        /// Shows the result of an iCloud run and offers to retry the files that failed.
        /// </summary>
        public void iCloudPlanFinish()
        {
            // Invoke makes the download thread wait until the finish screen is shown and the retry
            // question has been answered.
            Dispatcher.Invoke(() =>
            {
                timer.Stop();
                global_var.IsBackup = false;
                iCloudDriveDLCancelBtn.Visibility = Visibility.Collapsed;
                iCloudDriveExitBtn.Visibility = Visibility.Visible;
                // A cancelled run shows 0%. Any other run shows 100% and reports completion, even
                // when some files failed.
                if (biCloudDriveDownloadCancelled)
                {
                    iCloudDriveCopyProgress.SetPercent(0, setImmediately: true);
                    iCloudDriveProgressTB.Text = "0%";
                }
                else
                {
                    iCloudDriveCopyProgress.SetPercent(100, setImmediately: true);
                    iCloudDriveProgressTB.Text = "100%";
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_iCloud_Complete, Version_Current.ToString());
                    AppLog.LogCrash(WhatEvent.Func_iCloud_Complete);
                    parameters.Add(EventParameter.Result, Result.iCloudComplete);
                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                }
                iCloudDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.LCompleted;
                iCloudDriveFileProgressTB.Text = string.Format("{0}/{1}", d_CurrentDLCount, d_AllDLCount);
                iCloudDriveFileProgressFailTB.Text = string.Format("{0}", i_ErrorCount);
                iCloudDriveDownloadProcessGrid.Visibility = Visibility.Hidden;
                iCloudDriveDownloadFinishGrid.Visibility = Visibility.Visible;

                // The dialog only appears when files failed, and that includes a run that was
                // cancelled after earlier failures. When the user confirms, a new download thread
                // starts over the failed list; otherwise the progress ring stops.
                if (downloadFailList.Count > 0 && MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.LRetry))
                {
                    // The retry runs on its own thread over the failed files only.
                    downloadFileList = downloadFailList;
                    iCloudDriveDLCancelBtn.Visibility = Visibility.Visible;
                    iCloudDriveExitBtn.Visibility = Visibility.Collapsed;
                    iCloudDriveFileProgressTB.Text = "";
                    iCloudDriveCopyProgress.Value = 0;
                    t_CurrentDLThread = new Thread(() => DownloadiCloudDrive());
                    t_CurrentDLThread.Start();
                }
                else
                {
                    PRingiCloud.IsActive = false;
                }
            });
            AppLog.LogPN("Cloud:iCloudDriveDownload", Win_Elite_App.Resources.Resources.LDone);
        }

        /// <summary>
        /// Switches straight to the login page and disables the backup button until the download
        /// loop re-enables it.
        /// </summary>
        private void iCloudDriveDLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token. The running download stops at its next chunk and then
            // calls iCloudPlanFinish itself.
            _cts.Cancel();
            biCloudDriveDownloadCancelled = true;
            this.ShowPageState((int)PageState.iCloudDriveLoginPage);
            iCloudBackupButton.IsEnabled = false;
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_iCloud_Cancel, Version_Current.ToString());
            AppLog.LogCrash(WhatEvent.Func_iCloud_Cancel);
            parameters.Add(EventParameter.Result, Result.iCloudCancel);
            GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
        }

        /// <summary>
        /// Returns to the first page and resets the iCloud progress bar, the percent text and the
        /// cancel/exit buttons for the next run.
        /// </summary>
        private void iCloudDriveExitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPageState((int)PageState.FirstPage);
            iCloudDriveCopyProgress.SetPercent(0, true);
            iCloudDriveProgressTB.Text = "0%";
            iCloudDriveDLCancelBtn.Visibility = Visibility.Visible;
            iCloudDriveExitBtn.Visibility = Visibility.Collapsed;
        }
    }
}
