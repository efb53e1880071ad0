/*
 * Mirrors files between two chosen folders, one way or in both directions, and keeps them mirrored
 * with file-system watchers. A start from the sync button writes the direction and both roots
 * under a per-user registry key. It then runs a catch-up on a worker thread that copies missing
 * files and overwrites older ones, recreates the folder tree, and attaches watchers that copy each
 * created, changed or renamed file across. When the key already exists at construction, the page
 * resumes that sync through the ReSync methods, which do the same catch-up without a progress
 * window. Stopping aborts the worker, disposes the watchers and deletes the key. SyncPlan is the
 * page's data context, and its sSyncAction caption doubles as the started or stopped state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Win_Elite_App.Resources;

namespace Win_Elite_App.Pages.Sync
{
    public partial class SyncPg : UserControl
    {
        /// <summary>
        /// Roots of the running sync. They are copied from syncplan when the button starts a sync,
        /// or read back from the saved key on resume. Every catch-up pass and every watcher handler
        /// builds its target paths from them, so they must not change while a sync runs.
        /// </summary>
        public string s_SourcePath = string.Empty;
        public string s_DestPath = string.Empty;

        /// <summary>
        /// Bound view state holding the two folder texts and the button caption. The constructor
        /// makes it the DataContext, so controls follow its property changes.
        /// </summary>
        private SyncPlan syncplan = new SyncPlan();

        /// <summary>
        /// The running catch-up thread (started from the button or by ReSyncByLaunch), so that
        /// stopping can abort it.
        /// </summary>
        public Thread t_current_Sync;
        /// <summary>
        /// Live watchers on the source root and, in two-way mode, on the destination root. They
        /// stay set while the sync runs, and each stop path disposes them and sets them back to
        /// null.
        /// </summary>
        public FileSystemWatcher sourceWatcher;
        public FileSystemWatcher destWatcher;
        /// <summary>
        /// Progress counters read by SyncTimerUpdate. In this code each catch-up pass adds one to
        /// d_sourceCount per file it handles, in both directions. d_destCount only receives the
        /// zero set at start.
        /// </summary>
        public double d_sourceCount;
        public double d_destCount;
        /// <summary>
        /// Number of files the catch-up walks: the source count for one-way, or source plus
        /// destination for two-way.
        /// </summary>
        public double d_total;
        /// <summary>
        /// Ticks every second to push progress to currentUI. StartSyncBtn_Click creates it before
        /// the worker starts, because OneWaySync and TwoWaySync start and stop it but never create
        /// it.
        /// </summary>
        private System.Timers.Timer SyncWindowTimer;
        /// <summary>
        /// Progress window of a button-started sync. The ReSync methods never use it, so it can
        /// stay null for a resumed sync.
        /// </summary>
        public SyncTaskWindow currentUI;
        public MainWindow _mainWnd;
        public static GoogleTracker Gtracker;
        /// <summary>
        /// Recomputed from the caption at each click of the sync button. True means a sync is
        /// running, and that click stops it.
        /// </summary>
        private bool bSyncStarted;
        /// <summary>
        /// The page MainWindow makes at start to resume a sync that was running when the program
        /// closed. A page opened later from the menu shows that sync without starting it again,
        /// and its Stop stops this page's sync too.
        /// </summary>
        public static SyncPg resumedAtStart;

        public SyncPg()
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            // Backup, restore and encryption refuse to start while the saved sync key exists.
            global_var.bUseSync = true;
            DataContext = syncplan;
            // One-way is the default. ReSyncByLaunch below switches to two-way when the saved key
            // says so.
            RBOneWay.IsChecked = true;
            ReSyncByLaunch();
            // After the resumed sync has filled the folders, so that its Stop button is enabled.
            CheckSyncButtonEnable();
        }

        /// <summary>
        /// Resumes a sync saved under HKCU\SOFTWARE\Garnovia v3\Sync. The key exists only while a
        /// sync is running. Without the key, the page just offers to start a sync.
        /// </summary>
        public void ReSyncByLaunch()
        {
            RegistryKey syncKey = null;
            // OpenSubKey returns null when the key is absent, which is the no-sync-running case.
            syncKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync");
            if (syncKey == null)
            {
                syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
            }
            else
            {
                // The caption becomes the stop label, so the next click of the sync button stops
                // the resumed run.
                syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LStopSync;
                string syncType;
                // Type holds "1" for one-way and "2" for two-way. These are the values written at
                // start and again after each catch-up.
                syncType = syncKey.GetValue("Type") as string;
                s_SourcePath = syncKey.GetValue("Source") as string;
                s_DestPath = syncKey.GetValue("Destination") as string;
                syncplan.sSyncSourceFolder = s_SourcePath;
                syncplan.sSyncDestinationFolder = s_DestPath;
                // Folder pickers stay locked while a sync runs, so the roots cannot change under
                // the watchers. Stop enables them again.
                SelectSourceImageButton.IsEnabled = false;
                SelectDestImageButton.IsEnabled = false;
                if (!System.IO.Directory.Exists(s_SourcePath) || !System.IO.Directory.Exists(s_DestPath))
                {
                    // A saved root that no longer exists ends the sync. StopSyncBtn_Click resets
                    // the page and deletes the key, so the next launch does not try again.
                    StopSyncBtn_Click(null, null);
                }
                else if (syncType.Equals("1"))
                {
                    // The thread is stored even when it is not started, so a stop on this page
                    // finds it. An unstarted thread reports IsAlive false, so the stop then skips
                    // the abort.
                    Thread t = new Thread(ReSyncOneWay);
                    t_current_Sync = t;
                    // Only a page built while resumedAtStart is still null starts the catch-up. A
                    // page built after that shows the same folders and leaves the running work to
                    // the page held in resumedAtStart.
                    if (resumedAtStart == null) t.Start();
                }
                else if (syncType.Equals("2"))
                {
                    // Checking two-way fires its Checked handler, which finds Type "2" in the key
                    // and keeps the choice.
                    RBTwoWay.IsChecked = true;
                    Thread t2 = new Thread(ReSyncTwoWay);
                    t_current_Sync = t2;
                    if (resumedAtStart == null) t2.Start();
                }
            }
        }

        /// <summary>
        /// Catch-up for a saved one-way run. It lists every source file, copies missing or newer
        /// ones to the destination, mirrors the folder tree, then starts the source watcher and
        /// writes the key again. Unlike OneWaySync, each copy has its own try, no progress window
        /// is driven, and recycle-bin paths are not filtered.
        /// </summary>
        public void ReSyncOneWay()
        {
            System.IO.DirectoryInfo sourceDirInfo = new System.IO.DirectoryInfo(s_SourcePath);
            System.IO.FileInfo[] sourceFiles = null;
            // Set to true when any listing throws. The copy work below runs only while it stays
            // false.
            bool isIsAccessable = false;
            // A full name of three characters or fewer is a drive root such as C:\. There, the
            // top-level files are listed on their own, then each top-level folder is listed
            // recursively and merged in. Any longer path is listed recursively in a single call.
            if (sourceDirInfo.FullName.Length > 3)
            {
                try
                {
                    sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                }
                catch
                {
                    isIsAccessable = true;
                }
            }
            else
            {
                try
                {
                    sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    isIsAccessable = true;
                }
                System.IO.DirectoryInfo[] directories = sourceDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                try
                {
                    foreach (System.IO.DirectoryInfo d in directories)
                    {
                        // GetFiles returns an empty array rather than null, so sourceFiles is
                        // still null here only when the top-level listing threw. Union merges each
                        // folder's files into the running array.
                        if (sourceFiles == null) sourceFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                        else sourceFiles = sourceFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                    }
                }
                catch
                {
                    isIsAccessable = true;
                }
            }

            if (!isIsAccessable)
            {
                d_total = sourceFiles.Length;
                foreach (System.IO.FileInfo sourceFile in sourceFiles)
                {
                    try
                    {
                        string srcFile = sourceFile.FullName;
                        // Root mapping, for example: with source C:\Data and file C:\Data\a\b.txt,
                        // removing the 7-character root leaves \a\b.txt. With source C:\ and file
                        // C:\a\b.txt, removing 3 leaves a\b.txt, so the backslash is put back.
                        // Either way, destination D:\Backup gives D:\Backup\a\b.txt.
                        string relativePath = srcFile.Remove(0, s_SourcePath.Length);
                        if (s_SourcePath.Length <= 3)
                        {
                            relativePath = "\\" + relativePath;
                        }

                        string destFile = s_DestPath + relativePath;
                        // A file missing at the target is copied, and one that exists on both
                        // sides is overwritten when the source copy is newer.
                        System.IO.FileInfo destInfo = new System.IO.FileInfo(destFile);
                        // The parent folder is created first, because File.Copy does not create
                        // missing folders.
                        if (!System.IO.Directory.Exists(destInfo.DirectoryName))
                        {
                            System.IO.Directory.CreateDirectory(destInfo.DirectoryName);
                        }

                        if (System.IO.File.Exists(destFile))
                        {
                            DateTime srcTime = System.IO.File.GetLastWriteTimeUtc(srcFile);
                            DateTime destTime = System.IO.File.GetLastWriteTimeUtc(destFile);
                            // Compare returns a positive value only when the source is strictly
                            // newer. Equal times, such as those left by an earlier copy, skip the
                            // file.
                            if (DateTime.Compare(srcTime, destTime) > 0)
                            {
                                System.IO.File.Copy(srcFile, destFile, overwrite: true);
                            }
                        }
                        else
                        {
                            // Without overwrite, a file that appears at the target between the
                            // check and the copy makes Copy throw, and the catch below logs it.
                            System.IO.File.Copy(srcFile, destFile);
                        }

                        // Counted after a copy or a skip. A file that throws goes to the catch and
                        // is not counted.
                        d_sourceCount += 1.0;
                    }
                    catch (Exception ex)
                    {
                        // One failed copy, a locked file say, is logged and the files after it
                        // are still copied.
                        AppLog.LogEX("ReSync copy Error", ex.ToString());
                    }
                }

                try
                {
                    // Recreates folders that hold no files, which the file loop never creates. Any
                    // exception ends this pass silently.
                    string[] sourceDirs = System.IO.Directory.GetDirectories(s_SourcePath, "*", System.IO.SearchOption.AllDirectories);
                    foreach (string dir in sourceDirs)
                    {
                        string relativeDir = dir.Remove(0, s_SourcePath.Length);
                        if (s_SourcePath.Length <= 3)
                        {
                            relativeDir = "\\" + relativeDir;
                        }

                        string destDir = s_DestPath + relativeDir;
                        if (!System.IO.Directory.Exists(destDir))
                        {
                            System.IO.Directory.CreateDirectory(destDir);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // The watcher is attached only after the catch-up, so changes made during the
                // catch-up raise no event here. The FileName and LastWrite filters cover file
                // creates, renames and content writes, and the handlers return early for folder
                // paths.
                System.IO.FileSystemWatcher sourceFolderWatcher = new System.IO.FileSystemWatcher();
                sourceFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                sourceFolderWatcher.Path = s_SourcePath;
                // Only Changed, Created and Renamed are handled, so a file deleted at the source
                // stays at the destination.
                sourceFolderWatcher.Changed += FolderOnChanged;
                sourceFolderWatcher.Created += FolderOnCreated;
                sourceFolderWatcher.Renamed += FolderOnRenamed;
                sourceFolderWatcher.IncludeSubdirectories = true;
                sourceFolderWatcher.EnableRaisingEvents = true;
                // The size is in bytes and sets how many pending events the watcher can hold
                // before it overflows.
                sourceFolderWatcher.InternalBufferSize = 16384;
                // The field keeps the watcher reachable after this thread ends, and the stop paths
                // dispose it through the field.
                sourceWatcher = sourceFolderWatcher;
                GC.KeepAlive(sourceFolderWatcher);
                // The key is written again after the catch-up. CreateSubKey opens an existing key,
                // so only its values are replaced.
                RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                registryKey.SetValue("Type", "1");
                registryKey.SetValue("Source", s_SourcePath);
                registryKey.SetValue("Destination", s_DestPath);
            }
            else
            {
                // The listing failed. WPF controls belong to the UI thread, so the caption and
                // picker reset are queued there with BeginInvoke. The saved key is not touched on
                // this path.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
                    SelectSourceImageButton.IsEnabled = true;
                    SelectDestImageButton.IsEnabled = true;
                }), Array.Empty<object>());
            }
        }

        /// <summary>
        /// Startup catch-up for a saved two-way run. It copies missing and newer files in each
        /// direction, then starts watchers on both roots.
        /// </summary>
        public void ReSyncTwoWay()
        {
            // Both roots are listed before any copy. If either listing throws, the method copies
            // nothing and only resets the controls.
            System.IO.DirectoryInfo sourceDirInfo = new System.IO.DirectoryInfo(s_SourcePath);
            System.IO.DirectoryInfo destDirInfo = new System.IO.DirectoryInfo(s_DestPath);
            System.IO.FileInfo[] sourceFiles = null;
            System.IO.FileInfo[] destFiles = null;
            bool isIsAccessable = false;
            // Source listing follows the same drive-root split as ReSyncOneWay: top-level files
            // first, then each top-level folder recursively.
            if (sourceDirInfo.FullName.Length > 3)
            {
                try
                {
                    sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    isIsAccessable = true;
                    AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                }
            }
            else
            {
                try
                {
                    sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    isIsAccessable = true;
                    AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                }
                System.IO.DirectoryInfo[] directories = sourceDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                try
                {
                    foreach (System.IO.DirectoryInfo d in directories)
                    {
                        if (sourceFiles == null) sourceFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                        else sourceFiles = sourceFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                    }
                }
                catch (Exception ex)
                {
                    isIsAccessable = true;
                    AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                }
            }

            // The destination is listed before the first pass, so destFiles reflects the
            // destination as it was before any copy in this run.
            if (destDirInfo.FullName.Length > 3)
            {
                try
                {
                    destFiles = destDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                }
                catch
                {
                    isIsAccessable = true;
                }
            }
            else
            {
                try
                {
                    destFiles = destDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    isIsAccessable = true;
                    AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                }
                System.IO.DirectoryInfo[] destDirectories = destDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                try
                {
                    foreach (System.IO.DirectoryInfo d in destDirectories)
                    {
                        if (destFiles == null) destFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                        else destFiles = destFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                    }
                }
                catch (Exception ex)
                {
                    isIsAccessable = true;
                    AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                }
            }

            if (!isIsAccessable)
            {
                // The total counts both lists. For example, 120 source files and 80 destination
                // files give 200, even when a path exists on both sides.
                d_total = sourceFiles.Length + destFiles.Length;
                foreach (System.IO.FileInfo sourceFile in sourceFiles)
                {
                    try
                    {
                        string srcFile = sourceFile.FullName;
                        string relativePath = srcFile.Remove(0, s_SourcePath.Length);
                        if (s_SourcePath.Length <= 3)
                        {
                            relativePath = "\\" + relativePath;
                        }

                        string destFile = s_DestPath + relativePath;
                        System.IO.FileInfo destInfo = new System.IO.FileInfo(destFile);
                        if (!System.IO.Directory.Exists(destInfo.DirectoryName))
                        {
                            System.IO.Directory.CreateDirectory(destInfo.DirectoryName);
                        }

                        if (System.IO.File.Exists(destFile))
                        {
                            DateTime srcTime = System.IO.File.GetLastWriteTimeUtc(srcFile);
                            DateTime destTime = System.IO.File.GetLastWriteTimeUtc(destFile);
                            if (DateTime.Compare(srcTime, destTime) > 0)
                            {
                                System.IO.File.Copy(srcFile, destFile, overwrite: true);
                            }
                        }
                        else
                        {
                            System.IO.File.Copy(srcFile, destFile);
                        }

                        d_sourceCount += 1.0;
                    }
                    catch (Exception ex)
                    {
                        // One failed copy, a locked file say, is logged and the files after it
                        // are still copied.
                        AppLog.LogEX("ReSync copy Error", ex.ToString());
                    }
                }

                // Files already copied from source into destination are listed again after the
                // destination was read. They have the same time on both sides, so this pass skips them.
                foreach (System.IO.FileInfo destFileInfo in destFiles)
                {
                    try
                    {
                        string fromFile = destFileInfo.FullName;
                        // Reverse mapping: the destination root is cut off and the source root is
                        // put in front. Drive roots get the same backslash fix as above.
                        string relativePath = fromFile.Remove(0, s_DestPath.Length);
                        if (s_DestPath.Length <= 3)
                        {
                            relativePath = "\\" + relativePath;
                        }

                        string toFile = s_SourcePath + relativePath;
                        System.IO.FileInfo toInfo = new System.IO.FileInfo(toFile);
                        if (!System.IO.Directory.Exists(toInfo.DirectoryName))
                        {
                            System.IO.Directory.CreateDirectory(toInfo.DirectoryName);
                        }

                        if (System.IO.File.Exists(toFile))
                        {
                            DateTime fromTime = System.IO.File.GetLastWriteTimeUtc(fromFile);
                            DateTime toTime = System.IO.File.GetLastWriteTimeUtc(toFile);
                            // Strictly newer wins here as well, so a file edited on the
                            // destination side since the last run is copied back to the source.
                            if (DateTime.Compare(fromTime, toTime) > 0)
                            {
                                System.IO.File.Copy(fromFile, toFile, overwrite: true);
                            }
                        }
                        else
                        {
                            System.IO.File.Copy(fromFile, toFile);
                        }

                        d_sourceCount += 1.0;
                    }
                    catch (Exception ex)
                    {
                        // One failed copy, a locked file say, is logged and the files after it
                        // are still copied.
                        AppLog.LogEX("ReSync copy Error", ex.ToString());
                    }
                }

                // Empty folders are mirrored in both directions, source to destination first.
                try
                {
                    string[] sourceDirs = System.IO.Directory.GetDirectories(s_SourcePath, "*", System.IO.SearchOption.AllDirectories);
                    foreach (string dir in sourceDirs)
                    {
                        string relativeDir = dir.Remove(0, s_SourcePath.Length);
                        if (s_SourcePath.Length <= 3)
                        {
                            relativeDir = "\\" + relativeDir;
                        }

                        string destDir = s_DestPath + relativeDir;
                        if (!System.IO.Directory.Exists(destDir))
                        {
                            System.IO.Directory.CreateDirectory(destDir);
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Folders that exist only under the destination are now created under the
                    // source.
                    string[] destDirs = System.IO.Directory.GetDirectories(s_DestPath, "*", System.IO.SearchOption.AllDirectories);
                    foreach (string dir in destDirs)
                    {
                        string relativeDir = dir.Remove(0, s_DestPath.Length);
                        if (s_DestPath.Length <= 3)
                        {
                            relativeDir = "\\" + relativeDir;
                        }

                        string sourceDir = s_SourcePath + relativeDir;
                        if (!System.IO.Directory.Exists(sourceDir))
                        {
                            System.IO.Directory.CreateDirectory(sourceDir);
                        }
                    }
                }
                catch (Exception)
                {
                }

                System.IO.FileSystemWatcher sourceFolderWatcher = new System.IO.FileSystemWatcher();
                sourceFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                sourceFolderWatcher.Path = s_SourcePath;
                sourceFolderWatcher.Changed += FolderOnChanged;
                sourceFolderWatcher.Created += FolderOnCreated;
                sourceFolderWatcher.Renamed += FolderOnRenamed;
                sourceFolderWatcher.IncludeSubdirectories = true;
                sourceFolderWatcher.EnableRaisingEvents = true;
                sourceFolderWatcher.InternalBufferSize = 16384;
                sourceWatcher = sourceFolderWatcher;
                // Two-way also watches the destination, using the Dest handlers that map paths
                // back to the source. A copy made by one handler raises events on the other root.
                // File.Copy keeps the last-write time, so the handler there usually finds equal
                // times and copies nothing back.
                System.IO.FileSystemWatcher destFolderWatcher = new System.IO.FileSystemWatcher();
                destFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                destFolderWatcher.Path = s_DestPath;
                destFolderWatcher.Changed += DestFolderOnChanged;
                destFolderWatcher.Created += DestFolderOnCreated;
                destFolderWatcher.Renamed += DestFolderOnRenamed;
                destFolderWatcher.IncludeSubdirectories = true;
                destFolderWatcher.EnableRaisingEvents = true;
                destFolderWatcher.InternalBufferSize = 16384;
                destWatcher = destFolderWatcher;
                GC.KeepAlive(sourceFolderWatcher);
                GC.KeepAlive(destFolderWatcher);
                // Type "2" makes the next launch resume with ReSyncTwoWay. It also locks the
                // direction radio buttons to two-way.
                RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                registryKey.SetValue("Type", "2");
                registryKey.SetValue("Source", s_SourcePath);
                registryKey.SetValue("Destination", s_DestPath);
            }
            else
            {
                // The listing failed. The reset is queued onto the UI thread because this code
                // runs on the worker, and the key is left as it was.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
                    SelectSourceImageButton.IsEnabled = true;
                    SelectDestImageButton.IsEnabled = true;
                }), Array.Empty<object>());
            }
        }

        /// <summary>
        /// Ends the sync from any state. It aborts a live catch-up thread, resets the caption and
        /// pickers, disposes the watchers so no further copies happen, and deletes the key so the
        /// next launch does not resume. ReSyncByLaunch and the stop branch of the sync button of
        /// another page call it with null arguments.
        /// </summary>
        private void StopSyncBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Sync != null && t_current_Sync.IsAlive)
            {
                try
                {
                    // A failed abort is logged, and the rest of the stop still runs.
                    t_current_Sync.Abort();
                }
                catch (Exception ex)
                {
                    AppLog.LogEX(" Error", ex.ToString());
                }
            }

            syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
            SelectSourceImageButton.IsEnabled = true;
            SelectDestImageButton.IsEnabled = true;
            // Dispose stops the watcher from raising events. Setting the field to null lets a
            // second stop skip it.
            if (sourceWatcher != null)
            {
                sourceWatcher.Dispose();
                sourceWatcher = null;
            }

            if (destWatcher != null)
            {
                destWatcher.Dispose();
                destWatcher = null;
            }

            try
            {
                // DeleteSubKey throws when the key is already gone. That exception is ignored, so
                // a second stop changes nothing further.
                Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Garnovia v3\\Sync");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The button starts a sync while it reads "Sync" and stops it while it reads "Stop sync"
        /// (also after a resumed sync or a failed start set the caption).
        /// </summary>
        private void StartSyncBtn_Click(object sender, RoutedEventArgs e)
        {
            // The state is read from the caption: any text other than the start label counts as
            // running. For example, after a resume the caption is the stop label, so bSyncStarted
            // is true and this click stops the sync.
            bSyncStarted = syncplan.sSyncAction != Win_Elite_App.Resources.Resources.LSync;
            if (!bSyncStarted)
            {
                // The usage event is recorded before the folder checks, so it is also sent for a
                // start that is then refused.
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Sync, null, null);
                // The same-folder test comes first, so two empty fields show the same-folder
                // message, not the choose-folders one. The comparison is exact and case-sensitive.
                // CheckSyncButtonEnable keeps the button disabled while either field is null,
                // which keeps Equals from being called on null.
                if (syncplan.sSyncSourceFolder.Equals(syncplan.sSyncDestinationFolder))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LSameSourceDestinationFolder + System.Environment.NewLine + syncplan.sSyncDestinationFolder);
                }
                else if (syncplan.sSyncSourceFolder == string.Empty || syncplan.sSyncSourceFolder == "" || syncplan.sSyncDestinationFolder == string.Empty || syncplan.sSyncDestinationFolder == "")
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LChooseSourceDestinationFolder + System.Environment.NewLine + syncplan.sSyncDestinationFolder);
                }
                else
                {
                    // The caption switches before the worker starts, so a second click stops this
                    // run.
                    syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LStopSync;
                    s_SourcePath = syncplan.sSyncSourceFolder;
                    s_DestPath = syncplan.sSyncDestinationFolder;
                    // Counters start at zero, so a new window does not show the previous run's
                    // progress.
                    d_sourceCount = 0.0;
                    d_destCount = 0.0;
                    d_total = 0.0;
                    // The window is created and shown on the UI thread before the worker starts,
                    // so the worker's PlanFinish and FailedUIHandle calls have a target.
                    SyncTaskWindow syncTaskWindow = new SyncTaskWindow(this);
                    currentUI = syncTaskWindow;
                    syncTaskWindow.Show();
                    // The timer is created here, but the worker starts it only after d_total is
                    // set. System.Timers.Timer raises Elapsed on a thread-pool thread, not on the
                    // UI thread.
                    SyncWindowTimer = new System.Timers.Timer();
                    SyncWindowTimer.Interval = 1000.0;
                    SyncWindowTimer.Elapsed += new ElapsedEventHandler(SyncTimerUpdate);
                    if (RBOneWay.IsChecked ?? false)
                    {
                        // The key is written before the catch-up, so closing the program during
                        // the copy still resumes this sync at the next launch.
                        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                        registryKey.SetValue("Type", "1");
                        registryKey.SetValue("Source", s_SourcePath);
                        registryKey.SetValue("Destination", s_DestPath);
                        Thread t = new Thread(OneWaySync);
                        t_current_Sync = t;
                        t.Start();
                    }
                    else
                    {
                        RegistryKey registryKey2 = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                        registryKey2.SetValue("Type", "2");
                        registryKey2.SetValue("Source", s_SourcePath);
                        registryKey2.SetValue("Destination", s_DestPath);
                        Thread t2 = new Thread(TwoWaySync);
                        t_current_Sync = t2;
                        t2.Start();
                    }
                    SelectSourceImageButton.IsEnabled = false;
                    SelectDestImageButton.IsEnabled = false;
                }
            }
            else
            {
                // A page opened after the startup resume does not own the running thread. Stopping
                // from it stops the resumed page first and clears the static, so the same page is
                // not stopped again from elsewhere.
                if (resumedAtStart != null && resumedAtStart != this)
                {
                    resumedAtStart.StopSyncBtn_Click(null, null);
                    resumedAtStart = null;
                }
                // The remaining steps repeat StopSyncBtn_Click for this page's own thread,
                // watchers and key.
                syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
                if (t_current_Sync != null && t_current_Sync.IsAlive)
                {
                    try
                    {
                        t_current_Sync.Abort();
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX(" Error", ex.ToString());
                    }
                }
                SelectSourceImageButton.IsEnabled = true;
                SelectDestImageButton.IsEnabled = true;
                if (sourceWatcher != null)
                {
                    sourceWatcher.Dispose();
                    sourceWatcher = null;
                }

                if (destWatcher != null)
                {
                    destWatcher.Dispose();
                    destWatcher = null;
                }

                try
                {
                    Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Garnovia v3\\Sync");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs once a second on a timer thread. The percentage is (d_sourceCount + d_destCount) /
        /// d_total × 100; for example, 50 files handled out of 200 gives 25. The timer is started
        /// only by OneWaySync and TwoWaySync, which run only after StartSyncBtn_Click has set
        /// currentUI.
        /// </summary>
        public void SyncTimerUpdate(object sender, EventArgs e)
        {
            currentUI.UpdateUI((d_sourceCount + d_destCount) / d_total * 100.0);
        }

        /// <summary>
        /// One-way catch-up started by the button and run on t_current_Sync. It uses the same
        /// listing, path mapping and newer-wins copy as ReSyncOneWay, but skips $RECYCLE.BIN paths,
        /// reports to the progress window, and the first exception in the file loop ends that loop.
        /// The outer catch swallows anything that escapes.
        /// </summary>
        public void OneWaySync()
        {
            try
            {
                System.IO.DirectoryInfo sourceDirInfo = new System.IO.DirectoryInfo(s_SourcePath);
                System.IO.FileInfo[] sourceFiles = null;
                bool isIsAccessable = false;
                if (sourceDirInfo.FullName.Length > 3)
                {
                    try
                    {
                        sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                    }
                    catch (Exception)
                    {
                        isIsAccessable = true;
                    }
                }
                else
                {
                    try
                    {
                        sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                    }
                    catch
                    {
                        isIsAccessable = true;
                    }
                    System.IO.DirectoryInfo[] directories = sourceDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                    try
                    {
                        foreach (System.IO.DirectoryInfo d in directories)
                        {
                            if (sourceFiles == null) sourceFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                            else sourceFiles = sourceFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                        }
                    }
                    catch
                    {
                        isIsAccessable = true;
                    }
                }

                if (!isIsAccessable)
                {
                    d_total = sourceFiles.Length;
                    // Started only now that d_total is set, so the first tick divides by the real
                    // file count.
                    SyncWindowTimer.Start();
                    try
                    {
                        // The whole loop shares one try. The first copy that throws ends the pass
                        // and reports failure, and the files after it are not copied.
                        foreach (System.IO.FileInfo sourceFile in sourceFiles)
                        {
                            string srcFile = sourceFile.FullName;
                            string relativePath = srcFile.Remove(0, s_SourcePath.Length);
                            if (s_SourcePath.Length <= 3)
                            {
                                relativePath = "\\" + relativePath;
                            }

                            string destFile = s_DestPath + relativePath;
                            // Paths containing $RECYCLE.BIN are not copied but are still counted,
                            // so progress can still reach 100 percent.
                            if (!srcFile.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.FileInfo destInfo = new System.IO.FileInfo(destFile);
                                if (!System.IO.Directory.Exists(destInfo.DirectoryName))
                                {
                                    System.IO.Directory.CreateDirectory(destInfo.DirectoryName);
                                }

                                if (System.IO.File.Exists(destFile))
                                {
                                    DateTime srcTime = System.IO.File.GetLastWriteTimeUtc(srcFile);
                                    DateTime destTime = System.IO.File.GetLastWriteTimeUtc(destFile);
                                    if (DateTime.Compare(srcTime, destTime) > 0)
                                    {
                                        System.IO.File.Copy(srcFile, destFile, overwrite: true);
                                    }
                                }
                                else
                                {
                                    System.IO.File.Copy(srcFile, destFile);
                                }
                            }

                            d_sourceCount += 1.0;
                        }
                        // Reached only when every file went through without an exception.
                        currentUI.PlanFinish();
                    }
                    catch (Exception)
                    {
                        currentUI.FailedUIHandle();
                    }

                    // The folder pass runs even after a failed file pass.
                    try
                    {
                        string[] sourceDirs = System.IO.Directory.GetDirectories(s_SourcePath, "*", System.IO.SearchOption.AllDirectories);
                        foreach (string dir in sourceDirs)
                        {
                            string relativeDir = dir.Remove(0, s_SourcePath.Length);
                            if (s_SourcePath.Length <= 3)
                            {
                                relativeDir = "\\" + relativeDir;
                            }

                            string destDir = s_DestPath + relativeDir;
                            // Recycle-bin folders are not created at the destination.
                            if (!System.IO.Directory.Exists(destDir) && !destDir.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.Directory.CreateDirectory(destDir);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The timer stops after the folder pass. Later copies made by the watcher do
                    // not touch the counters.
                    SyncWindowTimer.Stop();
                    // The watcher is attached even when the file pass failed, so later changes are
                    // still copied.
                    System.IO.FileSystemWatcher sourceFolderWatcher = new System.IO.FileSystemWatcher();
                    sourceFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                    sourceFolderWatcher.Path = s_SourcePath;
                    sourceFolderWatcher.Changed += FolderOnChanged;
                    sourceFolderWatcher.Created += FolderOnCreated;
                    sourceFolderWatcher.Renamed += FolderOnRenamed;
                    sourceFolderWatcher.IncludeSubdirectories = true;
                    sourceFolderWatcher.EnableRaisingEvents = true;
                    sourceFolderWatcher.InternalBufferSize = 16384;
                    sourceWatcher = sourceFolderWatcher;
                    GC.KeepAlive(sourceFolderWatcher);
                    // Rewrites the key that StartSyncBtn_Click already wrote, with the same
                    // values.
                    RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                    registryKey.SetValue("Type", "1");
                    registryKey.SetValue("Source", s_SourcePath);
                    registryKey.SetValue("Destination", s_DestPath);
                }
                else
                {
                    // Listing failed. The dialog and control reset run on the UI thread, and the
                    // key is deleted so the next launch does not retry this sync.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoAccessSync);
                        syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
                        SelectSourceImageButton.IsEnabled = true;
                        SelectDestImageButton.IsEnabled = true;
                    }), Array.Empty<object>());
                    try
                    {
                        Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Garnovia v3\\Sync");
                        currentUI.FailedUIHandle();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two-way catch-up started by the button. It lists both roots before copying, copies
        /// source to destination and then destination to source, with newer wins in each direction,
        /// then mirrors folders both ways and watches both roots. Each pass has its own try and
        /// reports its own failure.
        /// </summary>
        public void TwoWaySync()
        {
            try
            {
                System.IO.DirectoryInfo sourceDirInfo = new System.IO.DirectoryInfo(s_SourcePath);
                System.IO.DirectoryInfo destDirInfo = new System.IO.DirectoryInfo(s_DestPath);
                System.IO.FileInfo[] sourceFiles = null;
                System.IO.FileInfo[] destFiles = null;
                bool isIsAccessable = false;
                if (sourceDirInfo.FullName.Length > 3)
                {
                    try
                    {
                        sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                    }
                    catch (Exception)
                    {
                        isIsAccessable = true;
                    }
                }
                else
                {
                    try
                    {
                        sourceFiles = sourceDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                    }
                    catch (Exception ex)
                    {
                        isIsAccessable = true;
                        AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                    }
                    System.IO.DirectoryInfo[] directories = sourceDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                    try
                    {
                        foreach (System.IO.DirectoryInfo d in directories)
                        {
                            if (sourceFiles == null) sourceFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                            else sourceFiles = sourceFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        isIsAccessable = true;
                        AppLog.LogEX("Calculate File count&Size Error", ex.ToString());
                    }
                }

                if (destDirInfo.FullName.Length > 3)
                {
                    try
                    {
                        destFiles = destDirInfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                    }
                    catch
                    {
                        isIsAccessable = true;
                    }
                }
                else
                {
                    try
                    {
                        destFiles = destDirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                    }
                    catch
                    {
                        isIsAccessable = true;
                    }
                    System.IO.DirectoryInfo[] destDirectories = destDirInfo.GetDirectories("*", System.IO.SearchOption.TopDirectoryOnly);
                    try
                    {
                        foreach (System.IO.DirectoryInfo d in destDirectories)
                        {
                            if (destFiles == null) destFiles = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                            else destFiles = destFiles.Union(d.GetFiles("*.*", System.IO.SearchOption.AllDirectories)).ToArray();
                        }
                    }
                    catch
                    {
                        isIsAccessable = true;
                    }
                }

                if (!isIsAccessable)
                {
                    d_total = sourceFiles.Length + destFiles.Length;
                    SyncWindowTimer.Start();
                    // Set by either pass when it throws, and read once both passes have run.
                    bool passFailed = false;
                    try
                    {
                        foreach (System.IO.FileInfo sourceFile in sourceFiles)
                        {
                            string srcFile = sourceFile.FullName;
                            string relativePath = srcFile.Remove(0, s_SourcePath.Length);
                            if (s_SourcePath.Length <= 3)
                            {
                                relativePath = "\\" + relativePath;
                            }

                            string destFile = s_DestPath + relativePath;
                            // Recycle-bin paths are skipped but still counted, as in OneWaySync.
                            if (!srcFile.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.FileInfo destInfo = new System.IO.FileInfo(destFile);
                                if (!System.IO.Directory.Exists(destInfo.DirectoryName))
                                {
                                    System.IO.Directory.CreateDirectory(destInfo.DirectoryName);
                                }

                                if (System.IO.File.Exists(destFile))
                                {
                                    DateTime srcTime = System.IO.File.GetLastWriteTimeUtc(srcFile);
                                    DateTime destTime = System.IO.File.GetLastWriteTimeUtc(destFile);
                                    if (DateTime.Compare(srcTime, destTime) > 0)
                                    {
                                        System.IO.File.Copy(srcFile, destFile, overwrite: true);
                                    }
                                }
                                else
                                {
                                    System.IO.File.Copy(srcFile, destFile);
                                }
                            }

                            d_sourceCount += 1.0;
                        }
                    }
                    catch (Exception)
                    {
                        // A failure here is reported, and the reverse pass still runs.
                        passFailed = true;
                        currentUI.FailedUIHandle();
                    }

                    try
                    {
                        // The reverse pass walks the destination list taken before any copy. A
                        // file is copied back only when it is missing at the source or strictly
                        // newer than the source copy.
                        foreach (System.IO.FileInfo destFileInfo in destFiles)
                        {
                            string fromFile = destFileInfo.FullName;
                            string relativePath = fromFile.Remove(0, s_DestPath.Length);
                            if (s_DestPath.Length <= 3)
                            {
                                relativePath = "\\" + relativePath;
                            }

                            string toFile = s_SourcePath + relativePath;
                            if (!fromFile.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.FileInfo toInfo = new System.IO.FileInfo(toFile);
                                if (!System.IO.Directory.Exists(toInfo.DirectoryName))
                                {
                                    System.IO.Directory.CreateDirectory(toInfo.DirectoryName);
                                }

                                if (System.IO.File.Exists(toFile))
                                {
                                    DateTime fromTime = System.IO.File.GetLastWriteTimeUtc(fromFile);
                                    DateTime toTime = System.IO.File.GetLastWriteTimeUtc(toFile);
                                    if (DateTime.Compare(fromTime, toTime) > 0)
                                    {
                                        System.IO.File.Copy(fromFile, toFile, overwrite: true);
                                    }
                                }
                                else
                                {
                                    System.IO.File.Copy(fromFile, toFile);
                                }
                            }

                            // Both passes count into d_sourceCount, so a full run reaches d_total,
                            // the source count plus the destination count.
                            d_sourceCount += 1.0;
                        }
                    }
                    catch (Exception)
                    {
                        passFailed = true;
                        currentUI.FailedUIHandle();
                    }

                    // A failed pass keeps the failure shown.
                    if (!passFailed)
                        currentUI.PlanFinish();
                    // Unlike OneWaySync, the timer stops before the folder passes.
                    SyncWindowTimer.Stop();
                    try
                    {
                        string[] sourceDirs = System.IO.Directory.GetDirectories(s_SourcePath, "*", System.IO.SearchOption.AllDirectories);
                        foreach (string dir in sourceDirs)
                        {
                            string relativeDir = dir.Remove(0, s_SourcePath.Length);
                            if (s_SourcePath.Length <= 3)
                            {
                                relativeDir = "\\" + relativeDir;
                            }

                            string destDir = s_DestPath + relativeDir;
                            if (!System.IO.Directory.Exists(destDir) && !destDir.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.Directory.CreateDirectory(destDir);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Folders found only under the destination are created under the source,
                    // skipping recycle-bin paths.
                    try
                    {
                        string[] destDirs = System.IO.Directory.GetDirectories(s_DestPath, "*", System.IO.SearchOption.AllDirectories);
                        foreach (string dir in destDirs)
                        {
                            string relativeDir = dir.Remove(0, s_DestPath.Length);
                            if (s_DestPath.Length <= 3)
                            {
                                relativeDir = "\\" + relativeDir;
                            }

                            string sourceDir = s_SourcePath + relativeDir;
                            if (!System.IO.Directory.Exists(sourceDir) && !sourceDir.Contains("$RECYCLE.BIN"))
                            {
                                System.IO.Directory.CreateDirectory(sourceDir);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Watchers are attached to both roots even after a failed pass, so later
                    // changes still flow in both directions.
                    System.IO.FileSystemWatcher sourceFolderWatcher = new System.IO.FileSystemWatcher();
                    sourceFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                    sourceFolderWatcher.Path = s_SourcePath;
                    sourceFolderWatcher.Changed += FolderOnChanged;
                    sourceFolderWatcher.Created += FolderOnCreated;
                    sourceFolderWatcher.Renamed += FolderOnRenamed;
                    sourceFolderWatcher.IncludeSubdirectories = true;
                    sourceFolderWatcher.EnableRaisingEvents = true;
                    sourceFolderWatcher.InternalBufferSize = 16384;
                    sourceWatcher = sourceFolderWatcher;
                    System.IO.FileSystemWatcher destFolderWatcher = new System.IO.FileSystemWatcher();
                    destFolderWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite;
                    destFolderWatcher.Path = s_DestPath;
                    destFolderWatcher.Changed += DestFolderOnChanged;
                    destFolderWatcher.Created += DestFolderOnCreated;
                    destFolderWatcher.Renamed += DestFolderOnRenamed;
                    destFolderWatcher.IncludeSubdirectories = true;
                    destFolderWatcher.EnableRaisingEvents = true;
                    destFolderWatcher.InternalBufferSize = 16384;
                    destWatcher = destFolderWatcher;
                    GC.KeepAlive(sourceFolderWatcher);
                    GC.KeepAlive(destFolderWatcher);
                    // Rewrites the two-way key already written at start, with the same values.
                    RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\Sync");
                    registryKey.SetValue("Type", "2");
                    registryKey.SetValue("Source", s_SourcePath);
                    registryKey.SetValue("Destination", s_DestPath);
                }
                else
                {
                    // Either listing failed. The dialog and reset are queued onto the UI thread,
                    // and the key is deleted so the next launch does not retry.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoAccessSync);
                        syncplan.sSyncAction = Win_Elite_App.Resources.Resources.LSync;
                        SelectSourceImageButton.IsEnabled = true;
                        SelectDestImageButton.IsEnabled = true;
                    }), Array.Empty<object>());
                    try
                    {
                        Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Garnovia v3\\Sync");
                        currentUI.FailedUIHandle();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Source-watcher handler. It copies a changed source file to the matching destination
        /// path. It runs on a watcher thread, once per event, and one save can raise several
        /// Changed events.
        /// </summary>
        private void FolderOnChanged(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;
            // Folder events are dropped. A folder reaches the other side when a file inside it is
            // copied, or through a catch-up folder pass.
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            // Files with a .tmp extension, in any letter case, are never copied.
            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            System.IO.FileInfo changedFile = new System.IO.FileInfo(fullPath);
            // Root cut length: a drive root such as C:\ (length 3) is cut by only 2, so the kept
            // part starts with a backslash, as it does for a folder root. For example, source
            // C:\Data with event C:\Data\a\b.txt leaves \a\b.txt after removing 7. Source C:\ with
            // event C:\a\b.txt leaves \a\b.txt after removing 2.
            int rootLength = s_SourcePath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            // Removing one more character drops the leading backslash, giving the path relative to
            // the root, for example a\b.txt.
            string relativeName = e.FullPath.Remove(0, rootLength + 1);
            // A relative path of exactly eight characters with no extension is ignored. For
            // example, abcdefgh directly under the root is skipped, while abcd.txt, also eight
            // characters, is copied.
            if (relativeName.Length == 8 && System.IO.Path.GetExtension(relativeName).Equals("", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // targetDir applies the same cut to the file's folder. For example, D:\Backup plus \a
            // gives D:\Backup\a, and a file directly under the root maps to the destination root
            // itself.
            string targetPath = s_DestPath + e.FullPath.Remove(0, rootLength);
            string targetDir = s_DestPath + changedFile.DirectoryName.Remove(0, rootLength);
            try
            {
                // A missing target is copied after its folder is created. Overwrite covers a
                // target that appears in the meantime.
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                    return;
                }

                System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
                // Any difference in last-write time triggers a copy, not only a newer source. In
                // one-way mode, an edit made at the destination is therefore replaced at the next
                // source event for that file.
                if (!(changedFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                // Failures, such as a file still locked by the program writing it, are logged and
                // the event is dropped. The next event for that file tries the copy again.
                AppLog.LogCF("Sync OnChange copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Handles a newly created source file with the same filters and copy steps as
        /// FolderOnChanged. A new file usually also raises Changed, and whichever event comes
        /// second finds equal times unless the file was written again.
        /// </summary>
        private void FolderOnCreated(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            int rootLength = s_SourcePath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            string relativeName = e.FullPath.Remove(0, rootLength + 1);
            if (relativeName.Length == 8 && System.IO.Path.GetExtension(relativeName).Equals("", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // The FileInfo is built only after the filters have passed.
            System.IO.FileInfo createdFile = new System.IO.FileInfo(fullPath);
            string targetPath = s_DestPath + e.FullPath.Remove(0, rootLength);
            string targetDir = s_DestPath + createdFile.DirectoryName.Remove(0, rootLength);
            try
            {
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                    return;
                }

                System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
                // A target that already exists is overwritten whenever its last-write time differs
                // from the source's.
                if (!(createdFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCF("Sync OnCreate copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Treats a rename as a file appearing at its new name and copies it to the matching
        /// destination path. The old name at the destination stays. A .tmp file renamed to a name
        /// without .tmp is copied here, because only the new name is checked.
        /// </summary>
        private void FolderOnRenamed(object sender, RenamedEventArgs e)
        {
            string fullPath = e.FullPath;
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            System.IO.FileInfo renamedFile = new System.IO.FileInfo(fullPath);
            int rootLength = s_SourcePath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            // Same root cut as the other source handlers, but without the eight-character check.
            string targetPath = s_DestPath + e.FullPath.Remove(0, rootLength);
            string targetDir = s_DestPath + renamedFile.DirectoryName.Remove(0, rootLength);
            try
            {
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                    return;
                }

                System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
                if (!(renamedFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCF("Sync OnRenamed copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Two-way counterpart of FolderOnChanged. A change under the destination is copied to the
        /// matching source path, with the root cut taken from s_DestPath.
        /// </summary>
        private void DestFolderOnChanged(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            System.IO.FileInfo changedFile = new System.IO.FileInfo(fullPath);
            int rootLength = s_DestPath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            // Same eight-character, no-extension skip as the source handlers, measured from the
            // destination root.
            string relativeName = e.FullPath.Remove(0, rootLength + 1);
            if (relativeName.Length == 8 && System.IO.Path.GetExtension(relativeName).Equals("", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // Here the target folder comes from the target file's own DirectoryName, not from
            // cutting the event's folder path.
            string targetPath = s_SourcePath + e.FullPath.Remove(0, rootLength);
            System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
            string targetDir = targetFile.DirectoryName;
            try
            {
                // The else-if gives the same outcome as the early return in the source handlers: a
                // missing file is copied, and an existing one is copied only when the times
                // differ.
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
                else if (!(changedFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCF("Sync DestToSource OnChanged copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Copies a file created under the destination to the matching source path. A copy just
        /// made there by FolderOnCreated finds equal times and is not sent back.
        /// </summary>
        private void DestFolderOnCreated(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            System.IO.FileInfo createdFile = new System.IO.FileInfo(fullPath);
            int rootLength = s_DestPath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            string relativeName = e.FullPath.Remove(0, rootLength + 1);
            if (relativeName.Length == 8 && System.IO.Path.GetExtension(relativeName).Equals("", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            string targetPath = s_SourcePath + e.FullPath.Remove(0, rootLength);
            System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
            string targetDir = targetFile.DirectoryName;
            try
            {
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
                else if (!(createdFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCF("Sync DestToSource OnCreated copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Copies a file renamed under the destination to its new name under the source. The old
        /// source name stays.
        /// </summary>
        private void DestFolderOnRenamed(object sender, RenamedEventArgs e)
        {
            string fullPath = e.FullPath;
            if (System.IO.Directory.Exists(fullPath))
            {
                return;
            }

            if (System.IO.Path.GetExtension(fullPath).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            System.IO.FileInfo renamedFile = new System.IO.FileInfo(fullPath);
            int rootLength = s_DestPath.Length;
            if (rootLength == 3)
            {
                rootLength = 2;
            }

            // The eight-character skip is not applied to renames on this side either.
            string targetPath = s_SourcePath + e.FullPath.Remove(0, rootLength);
            System.IO.FileInfo targetFile = new System.IO.FileInfo(targetPath);
            string targetDir = targetFile.DirectoryName;
            try
            {
                if (!System.IO.File.Exists(targetPath))
                {
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }

                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
                else if (!(renamedFile.LastWriteTime == targetFile.LastWriteTime))
                {
                    System.IO.File.Copy(fullPath, targetPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCF("Sync DestToSource OnRenamed copy failed Item:" + e.FullPath);
                AppLog.LogCF("Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// The button also serves as stop, so it is enabled whenever both folder fields are
        /// non-null and non-empty, whether or not a sync is running.
        /// </summary>
        private void CheckSyncButtonEnable()
        {
            if (syncplan.sSyncSourceFolder != null && syncplan.sSyncSourceFolder != "" && syncplan.sSyncDestinationFolder != null && syncplan.sSyncDestinationFolder != "")
            {
                SyncButton.IsEnabled = true;
            }
            else
            {
                SyncButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Picks the source folder. A cancelled dialog leaves the field and the button state
        /// unchanged.
        /// </summary>
        private void SelectSourceBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.Multiselect = false;
            commonOpenFileDialog.IsFolderPicker = true;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            // Only a non-null name replaces the field. CheckSyncButtonEnable then re-evaluates the
            // button.
            if (commonOpenFileDialog.FileName != null)
            {
                syncplan.sSyncSourceFolder = commonOpenFileDialog.FileName;
            }

            CheckSyncButtonEnable();
        }

        /// <summary>
        /// Picks the destination folder. It follows the same cancel and null rules as the source
        /// picker.
        /// </summary>
        private void SelectDestinationBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.Multiselect = false;
            commonOpenFileDialog.IsFolderPicker = true;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            if (commonOpenFileDialog.FileName != null)
            {
                syncplan.sSyncDestinationFolder = commonOpenFileDialog.FileName;
            }

            CheckSyncButtonEnable();
        }

        /// <summary>
        /// While a saved two-way sync exists, checking one-way switches the choice straight back to
        /// two-way, so the direction cannot change during a run. Without the key, the handler only
        /// swaps the direction image.
        /// </summary>
        private void OneWayRBtn_Checked(object sender, RoutedEventArgs e)
        {
            RegistryKey syncKey = null;
            syncKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync");
            if (syncKey != null && (syncKey.GetValue("Type") as string).Equals("2"))
            {
                RBTwoWay.IsChecked = true;
            }

            ImgSyncDirection.Source = new BitmapImage(new Uri("/Images/sync_png/ic_sync_oneway.png", UriKind.Relative));
        }

        /// <summary>
        /// Mirror of OneWayRBtn_Checked: a saved one-way sync forces one-way back on. Otherwise the
        /// handler only shows the two-way image.
        /// </summary>
        private void TwoWayRBtn_Checked(object sender, RoutedEventArgs e)
        {
            RegistryKey syncKey = null;
            syncKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync");
            if (syncKey != null && (syncKey.GetValue("Type") as string).Equals("1"))
            {
                RBOneWay.IsChecked = true;
            }

            ImgSyncDirection.Source = new BitmapImage(new Uri("/Images/sync_png/ic_sync_twoway.png", UriKind.Relative));
        }

        /// <summary>
        /// View model behind the page bindings. Each setter stores the value and raises
        /// PropertyChanged with the property's name, even when the value is unchanged. sSyncAction
        /// holds the button caption and is also the running state that StartSyncBtn_Click reads.
        /// </summary>
        public class SyncPlan : INotifyPropertyChanged
        {
            private string str_sSyncSourceFolder;
            private string str_sSyncDestinationFolder;
            private string str_sSyncAction;

            public string sSyncSourceFolder
            {
                get
                {
                    return str_sSyncSourceFolder;
                }

                set
                {
                    str_sSyncSourceFolder = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("sSyncSourceFolder"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged with this object as sender. With no subscriber it does
            /// nothing.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }

            public string sSyncDestinationFolder
            {
                get
                {
                    return str_sSyncDestinationFolder;
                }

                set
                {
                    str_sSyncDestinationFolder = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("sSyncDestinationFolder"));
                }
            }

            public string sSyncAction
            {
                get
                {
                    return str_sSyncAction;
                }

                set
                {
                    str_sSyncAction = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("sSyncAction"));
                }
            }
        }
    }
}
