/*
 * Backs up files picked from a signed-in OneDrive account to a local folder, with progress, a
 * cancel button and a retry for failed files. The picker dialog supplies the selected items, their
 * total size and a base path, and the destination picker records the free space on the target
 * drive. The backup click checks these, then a BackgroundWorker walks the selected folders through
 * Microsoft Graph into the shared OneDriveFileStructList and checks folder-name lengths. When the
 * walk succeeds, a separate thread downloads each listed file in 10,240,000-byte ranged chunks,
 * records failures, and ends in OneDrivePlanFinish, which shows the summary and can start
 * DownloadOneDriveFail on the failed files. Counters, the cancellation source and the cancelled
 * flag are fields shared by the UI handlers and the download threads.
 */
using Common;
using Microsoft.Graph;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Win_Elite_App.Pages.Cloud
{
    public partial class CloudPg : UserControl
    {
        #region OneDrive Methods
        /// <summary>
        /// Called after either the picked list or the destination changes. The backup button is
        /// enabled only when the destination text is non-empty and the list holds at least one
        /// entry.
        /// </summary>
        private void CheckOneDriveBackupButtonEnable()
        {
            if (OneDriveDestTB.Text != null && OneDriveDestTB.Text != "" && OneDriveItemListView.Items != null && OneDriveItemListView.Items.Count != 0)
            {
                OneDriveBackupButton.IsEnabled = true;
            }
            else
            {
                OneDriveBackupButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Signs in to OneDrive and lists its root in the picker; the items picked there become the
        /// list to back up.
        /// </summary>
        private void OneDriveAddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without a connection the picker is not opened, and a message is shown instead.
            if (MainWindow.CheckWebConnection())
            {
                onedriveWindow = new OneDriveWindow();
                onedriveWindow.Owner = Application.Current.MainWindow;
                onedriveWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Not awaited: the listing fills the picker while it is shown.
                _ = onedriveWindow.CheckAuthStart();
                onedriveWindow.ShowDialog();

                // Only a confirmed picker replaces the list. Closing it any other way leaves the
                // previous selection, path and capacity in place.
                if (onedriveWindow.DialogResult == true)
                {
                    // The list is replaced, not appended to, so it mirrors exactly the latest
                    // confirmed selection.
                    OneDriveItemListView.Items.Clear();
                    IList items = onedriveWindow.FileListView.SelectedItems;
                    // Kept so the backup can still run after the picker's own selection is gone.
                    tempSelectedItemsOneDrive = items;
                    tempPathOneDrive = onedriveWindow.Paths;
                    // The items are read through dynamic binding, so each must have an sFileName
                    // property at run time or the binder throws.
                    foreach (dynamic item in items)
                    {
                        OneDriveItemListView.Items.Add(new OneDriveItem() { str_FileName = item.sFileName });
                    }
                    // Total size of the selection. The backup click compares it with lDiskCapacity
                    // before starting.
                    lOneDriveCapacity = (long)onedriveWindow.OneDriveCapacity;
                    OneDriveAddFolderBtn.Content = "OneDrive (" + onedriveWindow.ODCapacity + ")";
                    OneDriveAddFilesImageButton.Visibility = Visibility.Hidden;
                    CheckOneDriveBackupButtonEnable();
                }
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
        }

        private void OneDriveSelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            // Single-folder picker that opens at whatever path the destination box already holds.
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog();
            folderDialog.Multiselect = false;
            folderDialog.IsFolderPicker = true;
            folderDialog.InitialDirectory = OneDriveDestTB.Text;
            if (folderDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (folderDialog.FileName != null)
            {
                // The FileInfo is used only to turn the chosen folder into its full path for the
                // text box.
                Alphaleonis.Win32.Filesystem.FileInfo fi = new Alphaleonis.Win32.Filesystem.FileInfo(folderDialog.FileName);
                OneDriveDestTB.Text = fi.FullName;

                // Free space is read from the root of the chosen path. If the drive is not ready,
                // lDiskCapacity keeps its earlier value and the size label is not updated.
                Alphaleonis.Win32.Filesystem.DriveInfo DstDrive = new Alphaleonis.Win32.Filesystem.DriveInfo(System.IO.Path.GetPathRoot(OneDriveDestTB.Text));
                if (DstDrive.IsReady)
                {
                    lDiskCapacity = DstDrive.AvailableFreeSpace;
                    OneDriveSelectDestBtnText.Text = " (" + SizeConverter.GetBytesReadable(lDiskCapacity) + ")";
                }
                OneDriveSelectDestImageButton.Visibility = Visibility.Hidden;
            }

            CheckOneDriveBackupButtonEnable();
        }

        /// <summary>
        /// Tracking runs first. Then the checks run in order: space, selection, destination. The
        /// first check that fails shows its message and returns before any work is queued.
        /// </summary>
        private void OneDriveBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_OneDrive, null, null);
            AppLog.LogCrash(Environment.NewLine + WhatEvent.Func_OneDrive);

            // The value and service entries are added to the shared parameters collection before
            // the analytics event is sent with it.
            parameters.Add(EventParameter.Value, Value.CloudBackup);
            parameters.Add(EventParameter.Service, Service.OneDrive);
            GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);

            // Cleared on every start, so an earlier cancel does not make the finish screen show 0%
            // for this run.
            bOneDriveDownloadCancelled = false;

            // For example, 5 GB selected against 4 GB free shows the no-space message and stops.
            // lDiskCapacity is set only when a destination on a ready drive has been picked.
            if (lOneDriveCapacity > lDiskCapacity)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoEnoughSpace);
                return;
            }

            if (OneDriveItemListView.Items.Count == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                return;
            }

            if (OneDriveDestTB.Text == "" || OneDriveDestTB.Text == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectDestinationFolder);
                return;
            }

            // GetAllOneDriveDownloadItems only appends, so the list must be emptied before each
            // walk.
            OneDriveFileStructList.Clear();

            // The picker's live selection is preferred while it still holds items. Otherwise the
            // copy stored when the picker closed is used.
            IList selectedItems = onedriveWindow.FileListView.SelectedItems.Count > 0
                ? onedriveWindow.FileListView.SelectedItems
                : tempSelectedItemsOneDrive;

            // A new worker is created on each click. DoWork runs off the UI thread, which is why
            // its UI changes go through the Dispatcher.
            backgroundWorkerOneDriveBackup = new BackgroundWorker();
            backgroundWorkerOneDriveBackup.DoWork += OneDriveBackupDoWork;
            backgroundWorkerOneDriveBackup.RunWorkerCompleted += OneDriveBackupAfterWork;
            backgroundWorkerOneDriveBackup.RunWorkerAsync(selectedItems);
        }

        private void OneDriveBackupDoWork(object sender, DoWorkEventArgs e)
        {
            IList itemlist = e.Argument as IList;
            // BeginInvoke queues the button and spinner change without waiting, so the walk starts
            // at once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OneDriveBackupButton.IsEnabled = false;
                LoadingIndicatorOneDrive.IsBusy = true;
            }));

            TempOFileList = new List<DriveItem>();
            // Each picked entry must be a OneDriveFileItem. Its OFile is the Graph DriveItem that
            // the walk starts from.
            foreach (OneDriveFileItem wi in itemlist) TempOFileList.Add(wi.OFile);

            // The base path under which every walked entry is recorded. The stored copy is used
            // when the picker no longer has one.
            string cPath = onedriveWindow.Paths ?? tempPathOneDrive;
            // Blocking on Result keeps this worker thread busy until the whole folder tree has
            // been listed, so the checks below see the complete list.
            bool _ = GetAllOneDriveDownloadItems(TempOFileList, cPath).Result;

            // Validate path lengths
            string errorFile = "";
            foreach (var x in OneDriveFileStructList)
            {
                // Each recorded folder path is split on the directory separator, and only segments
                // longer than 255 characters are kept. The file name itself is not part of
                // OFilePath.
                var parts = x.OFilePath.Split(Path.DirectorySeparatorChar).Where(p => p.Length > 255);
                if (parts.Count() > 0)
                {
                    errorFile = parts.FirstOrDefault();
                    // Invoke waits until the dialog is dismissed before the worker marks itself
                    // cancelled.
                    Dispatcher.Invoke(() => MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", errorFile + " File / Folder name is more than 255 characters"));
                    // Marks the job as cancelled, so the completion handler does not start a
                    // download.
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Flattens a list of DriveItems into OneDriveFileStructList. Folders are fetched with
        /// their children and walked recursively; files are appended with the path of the folder
        /// they sit in. It always returns true, and callers use the result only to wait for the
        /// walk.
        /// </summary>
        public async Task<bool> GetAllOneDriveDownloadItems(List<DriveItem> DFList, string PATH)
        {
            foreach (DriveItem DF in DFList)
            {
                if (DF.Folder != null)
                {
                    // A Consumer account asks for thumbnails nested under each child as well. Any
                    // other account expands only the children's own thumbnails.
                    string expand = onedriveWindow.clientType == OneDriveWindow.ClientType.Consumer ? "thumbnails,children($expand=thumbnails)" : "thumbnails,children";
                    // Re-fetches the folder by id with its children expanded, since the DriveItem
                    // passed in need not carry them.
                    DriveItem folderInfo = await onedriveWindow.graphClient.Drive.Items[DF.Id].Request().Expand(expand).GetAsync();

                    List<DriveItem> subItems = new List<DriveItem>();
                    if (folderInfo != null)
                    {
                        // Children arrive in pages. Each CurrentPage is added, then
                        // NextPageRequest is followed until there is none.
                        var page = folderInfo.Children;
                        while (page != null)
                        {
                            foreach (var child in page.CurrentPage) subItems.Add(child);
                            page = page.NextPageRequest != null ? await page.NextPageRequest.GetAsync() : null;
                        }
                    }

                    // A trailing backslash is trimmed so the join below does not double it. For
                    // example, PATH "Docs\" and folder "Photos" give "Docs\Photos".
                    if (!string.IsNullOrEmpty(PATH) && PATH.EndsWith(@"\")) PATH = PATH.TrimEnd(new char[] { '\\' });
                    // The recursion is awaited through Result, so subfolders are walked
                    // depth-first in the order Graph returned them.
                    _ = GetAllOneDriveDownloadItems(subItems, PATH + "\\" + DF.Name).Result;
                }
                else
                {
                    // Only files whose metadata carries a download URL are listed. Any other file
                    // is neither downloaded nor counted.
                    DF.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out object downloadUrl);
                    if (downloadUrl != null)
                    {
                        OneDriveFileStructList.Add(new OneDriveWindow.OneDriveDownlodItemSet() { OFile = DF, OFilePath = PATH });
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs when DoWork ends. An error is only logged and a cancelled walk does nothing
        /// further; in both cases the button and spinner are restored. Otherwise the download page
        /// is shown and the download thread is started.
        /// </summary>
        private void OneDriveBackupAfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OneDriveBackupButton.IsEnabled = true;
                LoadingIndicatorOneDrive.IsBusy = false;
                if (e.Error != null)
                {
                    AppLog.LogEX("OneDriveBackupDoWork Exception", e.Error.ToString());
                    return;
                }
                if (e.Cancelled)
                {
                    return;
                }
                // Bytes finished so far in this session. The chunk loop and the progress
                // percentage both build on it.
                lOneDriveCapacityDownloaded = 0;
                ShowPageState((int)PageState.OneDriveDownloadPage);
                OneDriveDownloadProcessGrid.Visibility = System.Windows.Visibility.Visible;
                OneDriveDownloadFinishGrid.Visibility = System.Windows.Visibility.Hidden;
                OneDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.MSG_PleaseWaitForFileCalculationFinish;
                OneDriveFileProgressTB.Text = "";

                // The download reads the destination from s_DestPath, not from the text box, so it
                // is fixed here before the thread starts.
                s_DestPath = OneDriveDestTB.Text;
                OneDriveShowDestTB.Text = OneDriveDestTB.Text;

                // The thread runs the async method only up to its first incomplete await, and the
                // returned Task is dropped. After that await the work continues on thread-pool
                // threads.
                Thread workThread = new Thread(() => DownloadOneDrive(TempOFileList));
                t_CurrentODThread = workThread;
                workThread.Start();
                PRingOne.IsActive = true;
                OneDriveDLCancelBtn.Visibility = System.Windows.Visibility.Visible;
            }));
        }

        /// <summary>
        /// Downloads every entry of OneDriveFileStructList in list order. A failure in one file is
        /// recorded and the loop goes on. Cancellation leaves the loop and skips the final panel
        /// update. FinalizeDownloadSession runs after both a normal end and a cancel.
        /// </summary>
        public async Task DownloadOneDrive(List<DriveItem> OFileList)
        {
            InitializeDownloadState();
            try
            {
                int normalFolderCount = 0;
                foreach (OneDriveWindow.OneDriveDownlodItemSet Oset in OneDriveFileStructList)
                {
                    try
                    {
                        // A true result means the file was written at its normal path, with no
                        // character replacement.
                        bool isNormal = await Process_OneDrive_FileAsync(Oset);
                        if (isNormal) normalFolderCount++;
                        // Counts only files that finished. Failed files raise i_ErrorCount in
                        // HandleDownloadError instead.
                        d_CurrentDLCount++;
                    }
                    catch (OperationCanceledException)
                    { 
                        throw; // Let the recovery block handle
                    }
                    catch (Exception ex)
                    {
                        HandleDownloadError(ex, Oset);
                    }
                }
                UpdateFinalUIVisibility(normalFolderCount);
            }
            catch (OperationCanceledException)
            {
                // A cancelled source stays cancelled, so a fresh one is needed or the next
                // download's token would already be cancelled.
                _cts = new CancellationTokenSource();
            }
            FinalizeDownloadSession();
        }

        private async Task<bool> Process_OneDrive_FileAsync(OneDriveWindow.OneDriveDownlodItemSet Oset)
        {
            // Path first, then folder, then download. If the folder cannot be created, File.Create
            // fails inside the download and the file is recorded as a failure.
            string destFile = BuildAndValidateDestinationPath(Oset, out bool isSpecialPath);
            Ensure_OneDrive_DirectoryExists(destFile);
            await PerformChunkedDownloadAsync(Oset, destFile);
            return !isSpecialPath;
        }

        /// <summary>
        /// Builds the local path for one file and rewrites it when bOneDriveFolderPathLegal rejects
        /// it. The out flag reports whether a rewrite happened. bCloudLegalPath is cleared only if
        /// the path is still rejected after the rewrite.
        /// </summary>
        private string BuildAndValidateDestinationPath(OneDriveWindow.OneDriveDownlodItemSet Oset, out bool isSpecialPathFound)
        {
            string specialPath;
            // Separators are trimmed from both ends before combining. For example, destination
            // "D:\Backup", OFilePath "\Docs\A" and name "x.txt" give "D:\Backup\Docs\A\x.txt".
            string filePath = Oset.OFilePath.Trim(new char[] { '\\' });
            string destFile = Alphaleonis.Win32.Filesystem.Path.Combine(s_DestPath, filePath, Oset.OFile.Name);
            Common_Function cF = new Common_Function();
            isSpecialPathFound = false;

            // Check for special characters in destination
            if (!cF.bOneDriveFolderPathLegal(destFile))
            {
                specialPath = "";
                // ReplaceDestPathOneDrive rewrites destFile in place and returns, through
                // specialPath, the text the special-folder panel then shows.
                cF.ReplaceDestPathOneDrive(ref destFile, ref specialPath);
                Dispatcher.Invoke(new Action(() => {
                    OneDriveSpecialFolderPanel.Visibility = Visibility.Visible;
                    OneDriveShowSpecialDestTB.Text = specialPath;
                }));
                isSpecialPathFound = true;
            }

            // A path that is still rejected after the rewrite clears bCloudLegalPath. That flag
            // picks the retry message and adds a marker to the failure reports, and it is set back
            // to true only when a download session starts.
            if (!cF.bOneDriveFolderPathLegal(destFile)) bCloudLegalPath = false;

            return destFile;
        }

        private void Ensure_OneDrive_DirectoryExists(string destFile)
        {
            // Paths longer than 259 characters are handled in AlphaFS's long-path format. Shorter
            // ones use the plain full-path format.
            Alphaleonis.Win32.Filesystem.PathFormat pf = destFile.Length > 259 ? Alphaleonis.Win32.Filesystem.PathFormat.LongFullPath : Alphaleonis.Win32.Filesystem.PathFormat.FullPath;
            var destInfo = new Alphaleonis.Win32.Filesystem.FileInfo(destFile, pf);
            // Reset for every file, so OneDrivePlanFinish sees the value left by the last file
            // that reached this step.
            bCreateFolderFail = false;

            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(destInfo.DirectoryName, pf))
            {
                // The folder is created only when the drive root exists. A missing root sets
                // bCreateFolderFail, and the folder is not created.
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(destInfo.DirectoryName, pf)))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(destInfo.DirectoryName);
                }
                else
                {
                    bCreateFolderFail = true;
                }
            }
        }

        private async Task PerformChunkedDownloadAsync(OneDriveWindow.OneDriveDownlodItemSet Oset, string destFile)
        {
            // Refresh client state
            onedriveWindow.graphClient = AuthenticationHelper.GetAuthenticatedClient();
            // The item's metadata is fetched again by id from the signed-in user's drive, which
            // supplies the download URL and size used below.
            var request = await onedriveWindow.graphClient.Me.Drive.Items[Oset.OFile.Id].Request().GetAsync();

            request.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out object downloadUrlObj);
            string downloadUrl = (string)downloadUrlObj;

            // A missing size makes Value throw, and the file is then recorded as a failure by
            // DownloadOneDrive.
            long totalSize = request.Size.Value;
            // Ceiling division. For example, 25,000,000 bytes gives 2 full chunks plus 4,520,000
            // bytes, so 3 chunks. A zero-byte file gives 0 chunks and leaves an empty file.
            int numberOfChunks = (int)(totalSize / 10240000) + (totalSize % 10240000 > 0 ? 1 : 0);

            using (var fileStream = System.IO.File.Create(destFile))
            {
                long currentFileOffset = 0;
                int chunkRetries = 0;
                for (int i = 0; i < numberOfChunks; i++)
                {
                    // The last chunk takes whatever remains. In the example above that is
                    // 25,000,000 − 20,480,000 = 4,520,000 bytes.
                    long chunkSize = (i == numberOfChunks - 1) ? totalSize - currentFileOffset : 10240000;
                    try
                    {
                        await DownloadSingleChunkAsync(downloadUrl, currentFileOffset, chunkSize, fileStream, Oset.OFile.Name);
                        currentFileOffset += chunkSize;
                        // Counts whole chunks across all files of the session. The time estimate
                        // and the percentage both start from it.
                        lOneDriveCapacityDownloaded += chunkSize;
                        // Reset after each success, so every chunk gets its own three attempts.
                        chunkRetries = 0;
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception) when (chunkRetries++ < 2)
                    {
                        // A chunk is tried at most three times; a third failure goes on to the
                        // file's error handling. A failed chunk may have written part of its bytes.
                        // Cutting the file back to the last good offset and moving the position
                        // there keeps the next attempt from appending after partial data.
                        fileStream.SetLength(currentFileOffset);
                        fileStream.Position = currentFileOffset;
                        i--; // Retry current chunk on failure
                    }
                }
            }
        }

        /// <summary>
        /// Writes one byte range of the file into the already-open stream while reporting progress.
        /// The stream's position must already stand at offset.
        /// </summary>
        private async Task DownloadSingleChunkAsync(string url, long offset, long size, FileStream fileStream, string fileName)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The HTTP Range end is inclusive, hence the −1. For example, offset 10,240,000 and
            // size 10,240,000 request bytes 10,240,000–20,479,999.
            request.Headers.Range = new RangeHeaderValue(offset, offset + size - 1);

            using (var client = new HttpClient())
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
            {
                // A 206 Partial Content reply counts as success. Any non-success status throws,
                // and PerformChunkedDownloadAsync may then retry the chunk.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP ERROR {(int)response.StatusCode}: {response.ReasonPhrase}");

                using (var netStream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    // Reads in 4,096-byte blocks, passing the token so that a cancel stops the
                    // transfer mid-chunk.
                    while ((bytesRead = await netStream.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);

                        // Update UI with current estimated progress
                        string remainingTime = OneDriveDE.getRemainsTimeString(lOneDriveCapacityDownloaded);
                        // lOneDriveCapacityDownloaded counts only finished chunks of all files,
                        // this file's included. What this chunk has written so far (the file's
                        // length past its offset) is added, so the bar moves inside a chunk.
                        double currentPercentage = (100.0 * (lOneDriveCapacityDownloaded + fileStream.Length - offset) / onedriveWindow.OneDriveCapacity);
                        // For example, with a capacity of 100,000,000 bytes, 30,000,000 finished,
                        // offset 10,240,000 and a stream length of 15,000,000, the bar shows
                        // 34.76%. The denominator is the picker's OneDriveCapacity.
                        OneDriveUpdateUI(fileName, currentPercentage, remainingTime);
                    }
                }
            }
        }

        /// <summary>
        /// Records a failed file for the retry, deletes the partial file for some failures, raises
        /// the error count and reports the message to the log and both trackers.
        /// </summary>
        private void HandleDownloadError(Exception ex, OneDriveWindow.OneDriveDownlodItemSet Oset)
        {
            // The destination is rebuilt by the same rules, which can show the special-folder
            // panel and clear bCloudLegalPath again.
            string destFile = BuildAndValidateDestinationPath(Oset, out bool _);
            // The failed file and its destination are kept for the retry offered at the finish.
            oneDriveFailList.Add(Oset.OFile);
            oneDriveFailDestination.Add(destFile);
            // Only failures whose text contains one of these two markers remove the local file.
            // Other failures leave whatever was written.
            if (ex.ToString().Contains("傳送要求") || ex.ToString().Contains("File sizes"))
            {
                if (System.IO.File.Exists(destFile)) System.IO.File.Delete(destFile);
            }

            // i_ErrorCount is the failed count shown in the progress line and on the finish
            // screen.
            i_ErrorCount++;
            string clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string errPath = bCloudLegalPath ? "" : "Contains Special Path Character-";
            string message = WhatEvent.Func_OneDrive_Fail;

            AppLog.LogCrash(message + ": " + errPath + ex.Message);
            // The version, the path marker and the exception message are cut to 500 bytes by
            // LimitByteLength before they are sent.
            Gtracker.trackEventAsync(Category.CommonAction, message, LimitByteLength(clientVersion + "-" + errPath + ex.Message, 500));
            parameters.Add(EventParameter.Result, Result.OneDriveFail);
            parameters.Add(EventParameter.Reason, "OneDrive-" + LimitByteLength(errPath + ex.Message, 500));
            GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
        }

        /// <summary>
        /// Parallel lists: position i in both refers to the same file, and DownloadOneDriveFail
        /// reads the destinations by that position.
        /// </summary>
        private List<DriveItem> oneDriveFailList;
        private List<string> oneDriveFailDestination;

        /// <summary>
        /// Prepares one download session. It makes new failure lists and a fresh estimator sized to
        /// the total capacity, queues the timer start, zeroes the counters, and hides the
        /// special-folder panel. The panel is hidden with Invoke, which waits until the UI has done
        /// it.
        /// </summary>
        private void InitializeDownloadState()
        {
            oneDriveFailList = new List<DriveItem>();
            oneDriveFailDestination = new List<string>();
            OneDriveDE = new DownloadEstimator(onedriveWindow.OneDriveCapacity);

            Dispatcher.BeginInvoke(new Action(() => { StartTimer(); }));

            // Number of files found by the walk. It is the denominator of the "done/total" text.
            d_AllDLCount = OneDriveFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            bCloudLegalPath = true;

            Dispatcher.Invoke(new Action(() => {
                OneDriveSpecialFolderPanel.Visibility = System.Windows.Visibility.Hidden;
                OneDriveShowSpecialDestTB.Text = "";
            }));
        }

        /// <summary>
        /// When no file landed at its normal path, the normal-destination panel is collapsed and
        /// its text cleared. The text must be cleared because the folder links open whatever that
        /// text holds.
        /// </summary>
        private void UpdateFinalUIVisibility(int normalFolderCount)
        {
            if (normalFolderCount == 0)
            {
                Dispatcher.Invoke(new Action(() => {
                    OneDriveNormalFolderPanel.Visibility = System.Windows.Visibility.Collapsed;
                    OneDriveShowDestTB.Text = "";
                }));
            }
        }

        /// <summary>
        /// Reached after both a finished and a cancelled run. It logs completion, hands the failure
        /// lists to OneDrivePlanFinish, which waits on the UI thread, then resets the estimator.
        /// </summary>
        private void FinalizeDownloadSession()
        {
            string clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_OneDrive_Complete, clientVersion);
            AppLog.LogCrash(WhatEvent.Func_OneDrive_Complete);

            OneDrivePlanFinish(oneDriveFailList, oneDriveFailDestination);
            OneDriveDE.Reset();
        }

        /// <summary>
        /// Invoke makes the calling download thread wait for each update. At 100% or more only the
        /// name and time change, and OneDrivePlanFinish then sets the bar to 100.
        /// </summary>
        public void OneDriveUpdateUI(string filename, double percent, string remaintime)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                OneDrivePlanNameTB.Text = filename;
                OneDriveTimeLeftTB.Text = remaintime;
                if (percent < 100)
                {
                    OneDriveCopyProgress.SetPercent(percent);
                    OneDriveProgressTB.Text = ((int)percent).ToString() + "%";
                    OneDriveCopyProgress.Refresh();

                    // Produces text such as "3/10" followed by the file-counter label, then ", 1"
                    // followed by the failed label.
                    String strFileBackupResult = String.Format("{0}/{1}{2}, {3}{4}", d_CurrentDLCount, d_AllDLCount, Win_Elite_App.Resources.Resources.LFilecounter, i_ErrorCount, Win_Elite_App.Resources.Resources.LFailed);
                    OneDriveFileProgressTB.Text = strFileBackupResult;
                }
            }));
        }

        /// <summary>
        /// Runs the end of a session on the UI thread. It stops the timer, clears the global backup
        /// flag, shows 0% after a cancel or 100% and the completion event otherwise, fills the
        /// summary, and offers a retry when any file failed.
        /// </summary>
        public void OneDrivePlanFinish(List<DriveItem> backupFailList, List<string> backupDestination)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                timer.Stop();
                global_var.IsBackup = false;
                OneDriveDLCancelBtn.Visibility = System.Windows.Visibility.Collapsed;
                OneDriveExitBtn.Visibility = System.Windows.Visibility.Visible;

                // Set by the cancel button and cleared again by the backup button.
                if (bOneDriveDownloadCancelled)
                {
                    OneDriveCopyProgress.SetPercent(0, true);
                    OneDriveProgressTB.Text = "0%";
                }
                else
                {
                    OneDriveCopyProgress.SetPercent(100, true);
                    OneDriveProgressTB.Text = "100%";
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_OneDrive_Complete, Version_Current.ToString());
                    parameters.Add(EventParameter.Result, Result.OneDriveComplete);
                    GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
                }

                // Update summary UI
                OneDriveCopyStatusTB.Text = Win_Elite_App.Resources.Resources.LCompleted;
                // Finished files against all files found by the walk. Failures are shown
                // separately.
                OneDriveFileProgressTB.Text = string.Format("{0}/{1}", d_CurrentDLCount, d_AllDLCount);
                OneDriveFileProgressFailTB.Text = string.Format("{0}", i_ErrorCount);
                OneDriveDownloadProcessGrid.Visibility = System.Windows.Visibility.Hidden;
                OneDriveDownloadFinishGrid.Visibility = System.Windows.Visibility.Visible;

                // Handle Retry Logic
                if (backupFailList.Count > 0)
                {
                    // The message is chosen by priority: an illegal path first, then a folder that
                    // could not be created, then a plain retry prompt. The retry starts only when
                    // the dialog returns true.
                    bool retry = false;
                    if (!bCloudLegalPath)
                        retry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.MSG_CannotUseSpecialCharInPath + ", " + Win_Elite_App.Resources.Resources.LRetry);
                    else if (bCreateFolderFail)
                        retry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.MSG_CannotBeDestination + ", " + Win_Elite_App.Resources.Resources.LRetry);
                    else
                        retry = MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.LRetry);

                    if (retry)
                    {
                        // resetODAllUI also empties OneDriveFileStructList, so the retry's walk
                        // starts from an empty list.
                        resetODAllUI();
                        OneDriveDLCancelBtn.Visibility = System.Windows.Visibility.Visible;
                        OneDriveExitBtn.Visibility = System.Windows.Visibility.Collapsed;
                        // The retry runs on its own thread, and this method returns without
                        // waiting for it.
                        Thread workThread = new Thread(() => DownloadOneDriveFail(backupFailList, backupDestination));
                        t_CurrentDLThread = workThread;
                        workThread.Start();
                    }
                    else
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LDone);
                        PRingOne.IsActive = false;
                    }
                }
                else
                {
                    PRingOne.IsActive = false;
                }
            }));

            // Logged after the Invoke above returns, that is, after any retry or done dialog has
            // closed.
            AppLog.LogPN("Cloud:OneDriveDownload", Win_Elite_App.Resources.Resources.LDone.ToString());
        }

        /// <summary>
        /// Retries the failed files. Each failed DriveItem is walked again, which lists it under
        /// the base path. Its local path, though, is taken from the saved destinations by position.
        /// Each file is fetched as one whole content stream rather than in chunks, and any new
        /// failures are passed to OneDrivePlanFinish.
        /// </summary>
        public void DownloadOneDriveFail(List<DriveItem> GFileList, List<string> OFileDestionaiton)
        {
            this.Dispatcher.BeginInvoke(new Action(() => { StartTimer(); }));

            string cPath = onedriveWindow.Paths ?? tempPathOneDrive;
            bool _ = GetAllOneDriveDownloadItems(GFileList, cPath).Result;

            // The counters restart for the retry, but lOneDriveCapacityDownloaded keeps its
            // earlier total, so progress continues from the first run's figure.
            d_AllDLCount = OneDriveFileStructList.Count();
            i_ErrorCount = 0;
            d_CurrentDLCount = 0;
            bCloudLegalPath = true;
            List<DriveItem> newFailList = new List<DriveItem>();
            List<string> newFailDest = new List<string>();

            int count = 0;
            foreach (var k in OneDriveFileStructList)
            {
                string r = OneDriveDE.getRemainsTimeString(lOneDriveCapacityDownloaded);
                // Here the percentage divides by lOneDriveCapacity, the capacity recorded when the
                // picker closed.
                OneDriveUpdateUI(k.OFile.Name, (double)lOneDriveCapacityDownloaded / lOneDriveCapacity * 100, r);

                // The destination saved at this position is reused as it stands. It was already
                // rewritten if the first run had to replace characters.
                string o = OFileDestionaiton[count];
                try
                {
                    Common_Function commonFunc = new Common_Function();
                    // Only the flag is updated here. The path itself is not rewritten again.
                    if (!commonFunc.bOneDriveFolderPathLegal(o)) bCloudLegalPath = false;

                    Alphaleonis.Win32.Filesystem.PathFormat pf = o.Length > 259 ? Alphaleonis.Win32.Filesystem.PathFormat.LongFullPath : Alphaleonis.Win32.Filesystem.PathFormat.FullPath;
                    var destInfo = new Alphaleonis.Win32.Filesystem.FileInfo(o, pf);
                    bCreateFolderFail = false;
                    if (!Alphaleonis.Win32.Filesystem.Directory.Exists(destInfo.DirectoryName, pf))
                    {
                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(destInfo.DirectoryName, pf)))
                        {
                            Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(destInfo.DirectoryName);
                        }
                        else
                        {
                            bCreateFolderFail = true;
                        }
                    }

                    // Blocking on Result wraps a failed Graph call in an AggregateException, which
                    // the catch below records as a failure.
                    var downloadStream = onedriveWindow.graphClient.Drive.Items[k.OFile.Id].Content.Request(null).GetAsync().Result;
                    using (FileStream fileStream = Alphaleonis.Win32.Filesystem.File.Create(o))
                    {
                        downloadStream.CopyTo(fileStream);
                    };

                    // Update total capacity
                    lOneDriveCapacityDownloaded += k.OFile.Size.Value;
                    var reMainLocalTime = OneDriveDE.getRemainsTimeString(lOneDriveCapacityDownloaded);
                    OneDriveUpdateUI(k.OFile.Name, (double)lOneDriveCapacityDownloaded / lOneDriveCapacity * 100, reMainLocalTime);
                }
                catch (System.Threading.ThreadAbortException) { }
                catch (AggregateException)
                {
                    i_ErrorCount++;
                    newFailList.Add(k.OFile);
                    newFailDest.Add(o);
                }
                catch (Exception)
                {
                    i_ErrorCount++;
                    newFailList.Add(k.OFile);
                    newFailDest.Add(o);
                }

                // Unlike DownloadOneDrive, this counter rises for every entry, failed ones
                // included. count keeps the position in step with the destination list.
                d_CurrentDLCount++;
                count++;
            }
            OneDrivePlanFinish(newFailList, newFailDest);
        }

        /// <summary>
        /// Clears the file-count text, the walked-file list and the bar on the UI thread. Invoke
        /// makes the caller wait until that is done.
        /// </summary>
        public void resetODAllUI()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                OneDriveFileProgressTB.Text = "";
                OneDriveFileStructList.Clear();
                OneDriveCopyProgress.Value = 0;
            }));
        }

        /// <summary>
        /// Cancelling the token stops the current chunk read and makes DownloadOneDrive leave its
        /// loop. The flag then makes the finish screen show 0%.
        /// </summary>
        private void OneDriveDLCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            bOneDriveDownloadCancelled = true;
            ShowPageState((int)PageState.OneDrivePage);
            // The page switches back at once, while the backup button stays disabled and a spinner
            // shows until the download thread finishes.
            this.Dispatcher.Invoke(new Action(() => { OneDriveBackupButton.IsEnabled = false; odSpinner.Visibility = Visibility.Visible; }));

            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_OneDrive_Cancel, Version_Current.ToString());
            AppLog.LogCrash(WhatEvent.Func_OneDrive_Cancel);
            parameters.Add(EventParameter.Result, Result.OneDriveCancel);
            GA4tracker.trackEventAsync(EventName.CloudBackupResult, ref parameters);
        }

        #region UI Link & Path Handlers
        /// <summary>
        /// Opens the normal destination folder by starting its path as a process, and only when
        /// that folder exists.
        /// </summary>
        private void OneDriveDestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {
            string destFolder = OneDriveShowDestTB.Text;
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(destFolder))
            {
                System.Diagnostics.Process prc = new System.Diagnostics.Process();
                prc.StartInfo.FileName = destFolder;
                prc.Start();
            }
        }

        private void OneDriveShowDestTB_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover colour for the destination link. MouseLeave sets it back to grey.
            OneDriveShowDestTB.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#007aff");
        }

        private void OneDriveShowDestTB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string destFolder = OneDriveShowDestTB.Text;
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(destFolder))
            {
                System.Diagnostics.Process prc = new System.Diagnostics.Process();
                prc.StartInfo.FileName = destFolder;
                prc.Start();
            }
        }

        private void OneDriveShowDestTB_MouseLeave(object sender, MouseEventArgs e)
        {
            OneDriveShowDestTB.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#333333");
        }

        private void OneDriveSpecialDestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OneDriveShowSpecialDestTB_MouseEnter(object sender, MouseEventArgs e)
        {
            OneDriveShowSpecialDestTB.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#007aff");
        }

        private void OneDriveShowSpecialDestTB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The special-path text is the one set by BuildAndValidateDestinationPath after a
            // character replacement.
            string destFolder = OneDriveShowSpecialDestTB.Text;
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(destFolder))
            {
                System.Diagnostics.Process prc = new System.Diagnostics.Process();
                prc.StartInfo.FileName = destFolder;
                prc.Start();
            }
        }

        private void OneDriveShowSpecialDestTB_MouseLeave(object sender, MouseEventArgs e)
        {
            OneDriveShowSpecialDestTB.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#333333");
        }
        #endregion

        private void OneDriveExitBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first page and resets the bar. It also restores the cancel button and
            // hides the exit button, ready for the next run.
            ShowPageState((int)PageState.FirstPage);
            OneDriveCopyProgress.SetPercent(0, true);
            OneDriveProgressTB.Text = "0%";
            OneDriveDLCancelBtn.Visibility = System.Windows.Visibility.Visible;
            OneDriveExitBtn.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void OneDriveLogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            // Signing out clears the picked list and shows the add button again.
            OneDriveItemListView.Items.Clear();
            OneDriveAddFilesImageButton.Visibility = System.Windows.Visibility.Visible;

            // A new picker window is made only so its ResetSettingIni can clear the stored sign-in
            // settings.
            onedriveWindow = new OneDriveWindow();
            onedriveWindow.ResetSettingIni();

            OneDriveMail.Text = "";
            OneDriveAccount.Text = "";
            OneDriveLogoutBtn.Visibility = System.Windows.Visibility.Hidden;
            OneDriveLogInBtn.Visibility = System.Windows.Visibility.Hidden;
            // Clearing the shared authentication result means the next picker opening starts a new
            // sign-in.
            global_var.authResult = null;

            // Restores the default account image in place of the signed-in user's photo.
            OneDriveAccountPhotoFirst.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/GarnoVia;component/Images/cloud_png/ic_cloud_firstpage_account.png", UriKind.Relative));
        }
        #endregion
    }
}
