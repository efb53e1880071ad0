/*
 * Runs one backup plan stored under the current user's registry. It either copies the plan's
 * source files into a folder tree at the destination or packs them into one zip archive, which can
 * be password-protected. It can also mirror later changes as they happen through file system
 * watchers. SetupPlanContents must run first, since it loads the ID, source list, destination,
 * sizes and plan type that the other methods read. Start then starts a worker thread for the plan
 * type. That thread ends in BackupSuccess, which writes the registry result and ini records
 * locally and in a hidden .EliteMeta folder on the destination drive, or in BackupFailed, which
 * marks the plan failed and may delete the plan folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SharpSevenZip;
using SharpSevenZip.EventArguments;
using System.Linq;
using System.Windows;
using System.Timers;
using System.Security.Cryptography;

namespace Win_Elite_App.Pages.Backup
{
    /// <summary>
    /// One instance holds the state of one plan run. The UI thread, the worker thread, the timer
    /// thread and watcher callbacks all read and write its fields directly.
    /// </summary>
    public class BackupProcess
    {
        /// <summary>
        /// Captured once when the instance is built and used for the run's time stamp.
        /// s_BackupTime, LastBackupTime and the ini names all come from it, so every record of one
        /// run carries the same stamp however long the copy takes.
        /// </summary>
        private DateTime JobTime = System.DateTime.Now;
        public string s_PlanName = string.Empty;
        /// <summary>
        /// Source paths taken from the registry Source value, one per CRLF-separated line, with
        /// blank lines dropped. Entries may be folders or single files.
        /// </summary>
        public string[] s_fileList;
        public string s_ID = string.Empty;
        /// <summary>
        /// "0" means plain copy, "1" means zip and "2" means password-protected zip. Start chooses
        /// the worker thread from this value.
        /// </summary>
        public string s_PlanType = string.Empty;
        /// <summary>
        /// Planned total in bytes, read from the registry FileSize value. CheckSizeEnough compares
        /// it with the free space, and BackupSuccess compares it with l_currentSize.
        /// </summary>
        public long l_PlanSize;
        public string s_PlanSize = string.Empty;
        public string s_FreeSpace = string.Empty;
        public string s_PlanDest = string.Empty;

        private System.Threading.ManualResetEvent _event = new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// Matched as case-insensitive substrings of a full directory path, so a folder is skipped
        /// together with its whole subtree wherever an entry appears in its path. For example, a
        /// root-plus-"Temp" entry also skips a root folder named "Temporary". recursiveCopy and
        /// GetFolderCount apply this list to subfolders only, never to a top-level source or to
        /// files.
        /// </summary>
        public static List<string> ExcludedFiles
            = new List<string> { System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)
            , "$recycle.bin"
            , "\\AppData\\Roaming\\Microsoft\\Windows"
            , "\\Microsoft\\Diagnosis"
            , System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\Windows\\Caches"
            , "config.msi" , "MSOCache"
            , "ntuser.dat" , "ntuser.ini"
            , "RecycleBin" , "recycler"
            , Path.GetPathRoot(System.Environment.SystemDirectory) + "Drivers"
            , Path.GetPathRoot(System.Environment.SystemDirectory) + "Temp"
            , "System Volume Information"
            , Path.GetPathRoot(System.Environment.SystemDirectory) + "Documents and Settings"
            , Path.GetPathRoot(System.Environment.SystemDirectory) + "PerfLogs"
            , Path.GetPathRoot(System.Environment.SystemDirectory) + "Recovery"};
        /// <summary>
        /// Checked with IndexOf against Path.GetExtension, ignoring case. ".TMP" matches ".tmp",
        /// and so does any extension that contains one of these entries.
        /// </summary>
        public static List<string> ExcludedExtensions = new List<string> { ".tmp", ".ds_store", ".temp" };
        /// <summary>
        /// Checked with EndsWith on the full path, ignoring case. Any name that ends in one of
        /// these, such as "oldthumbs.db", is skipped as well.
        /// </summary>
        public static List<string> ExcludedEnds = new List<string> { "desktop.ini", "hiberfil.sys", "pagefile.sys", "thumbs.db", "swapfile.sys", "NTUSER.DAT", "ntuser.dat.LOG1", "ntuser.dat.LOG2" };
        /// <summary>
        /// Keeps every watcher made by SetRealtimeBackup referenced so that Dispose can release
        /// them.
        /// </summary>
        public List<System.IO.FileSystemWatcher> WatcherList = new List<System.IO.FileSystemWatcher>();
        /// <summary>
        /// Starts true. SetUIWindow and SetTaskWindow set it to false once a window is attached.
        /// </summary>
        public bool IsBackgroundExecute = true;
        public string s_BackupTime = string.Empty;
        public string s_CurrentFileName = string.Empty;
        public string s_Encryptkey = string.Empty;
        /// <summary>
        /// The "0"/"1" flags that BackupSuccess writes into the run's ini. SetupPlanContents sets
        /// them to "1" from the registry.
        /// </summary>
        public string s_Compress = "0";
        public string s_Encrypt = "0";
        /// <summary>
        /// Folder under local application data. BackupSuccess keeps one ini per run in a subfolder
        /// named after the plan ID, and DeleteOldBackup builds the same path on its own.
        /// </summary>
        public string AppTempPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GarnoVia");
        public string s_LastBackupTime = string.Empty;
        public string s_LastSyncTime = string.Empty;

        /// <summary>
        /// The finish and progress paths use bkUI when it is set and taskUI otherwise, so one of
        /// the two must be attached before Start.
        /// </summary>
        public BackupNow bkUI;
        public ScheduleTaskWindow taskUI;

        /// <summary>
        /// Progress denominator. These are doubles, so a zero plan count makes the percentages come
        /// out as Infinity or NaN rather than throwing; for example 5 / 0.0 gives Infinity.
        /// </summary>
        public double d_PlanFileCount;
        /// <summary>
        /// Progress numerator. FileCopy raises it for each file it handles, and FileAddToDic raises
        /// it for each file it adds to the archive list.
        /// </summary>
        public double d_CurrentFileCount;

        /// <summary>
        /// Accumulator filled by GetFolderCount. BackupSuccess resets it to zero before recounting.
        /// </summary>
        private int folderCount;
        /// <summary>
        /// The worker thread started by Start, which Cancel and BackupFailed abort.
        /// </summary>
        private Thread current_thread;
        /// <summary>
        /// Only created for plain-copy plans. It pushes progress to the attached window every 500
        /// ms.
        /// </summary>
        private System.Timers.Timer CopyTimer;
        /// <summary>
        /// Bytes handled so far in this run. BackupSuccess compares it with l_PlanSize.
        /// </summary>
        public long l_currentSize;
        public int i_currentCount;
        /// <summary>
        /// Number of files found by the recursiveCopy scan. CopyThreadFunction resets it to 0 and
        /// then uses it as the new progress denominator.
        /// </summary>
        public double d_UpdateFileCount;
        /// <summary>
        /// Result of CheckSizeEnough. When the free space cannot be read, both flags are false.
        /// </summary>
        public struct DestinationStatus
        {
            public bool EnoughSpace;
            public bool DesinationExist;
        }

        /// <summary>
        /// Loads plan ID's registry key, creating it if it is missing, into the fields every later
        /// step reads. It returns name, readable size, readable free space and plan type for
        /// display. Source, Name, Destination, FileSize, Compress and Encrypt are used without null
        /// checks, so a key without them throws. FileSize must be a QWORD and FileCount a DWORD,
        /// because they are unboxed as long and int.
        /// </summary>
        public string[] SetupPlanContents(string ID)    //初始化計畫
        {
            s_ID = ID;
            RegistryKey regKey = null;
            regKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + ID);
            string source = regKey.GetValue("Source") as string;
            // A source list such as "D:\Docs\r\n\r\nE:\a.txt" gives two entries, because the empty
            // line is dropped.
            s_fileList = source.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            s_PlanName = regKey.GetValue("Name") as string;
            s_PlanDest = regKey.GetValue("Destination") as string;
            s_Encryptkey = regKey.GetValue("EncryptKey") as string;

            // An unboxing cast. A FileSize stored as a DWORD throws InvalidCastException here.
            l_PlanSize = (long)regKey.GetValue("FileSize");
            s_PlanSize = SizeConverter.GetBytesReadable(l_PlanSize);

            // The first three characters, for example "E:\", must match a DriveInfo.Name exactly.
            // A destination shorter than three characters throws.
            s_FreeSpace = SizeConverter.GetBytesReadable(GetTotalFreeSpace(s_PlanDest.Substring(0, 3)));
            s_BackupTime = JobTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // FileCount is optional here. Without it d_PlanFileCount stays 0 until
            // CopyThreadFunction replaces it with the scanned count.
            if (regKey.GetValue("FileCount") != null)
            {
                int fileCount = (int)regKey.GetValue("FileCount");
                d_PlanFileCount = Convert.ToDouble(fileCount);
            }
            // Encrypt is checked after Compress, so a plan with both set to "1" ends up as type
            // "2".
            s_PlanType = "0";
            if (regKey.GetValue("Compress").ToString().Equals("1"))
            {
                s_PlanType = "1";
                s_Compress = "1";
            }
            if (regKey.GetValue("Encrypt").ToString().Equals("1"))
            {
                s_PlanType = "2";
                s_Encrypt = "1";
                string key = regKey.GetValue("EncryptKey") as string;
                // The archive password is this hash of the stored key, not the key itself. The raw
                // key is kept in s_Encryptkey; the ini files get only a hash of the archive
                // password as "Module", to check a password against.
                EncryptKey = TextEncrypt.MD5Hasher(key, 2);
            }
            // Closing the key ends the reads. The returned array is in the order name, size, free
            // space, type.
            regKey.Close();
            return new String[] { s_PlanName, s_PlanSize, s_FreeSpace, s_PlanType };
        }
        /// <summary>
        /// Stops real-time mirroring by disposing every watcher and emptying the list. The copy
        /// timer and worker thread are not touched; Cancel and Exit handle those.
        /// </summary>
        public void Dispose()
        {
            if (WatcherList != null && WatcherList.Count > 0)
            {
                foreach (System.IO.FileSystemWatcher watcher in WatcherList)
                    watcher.Dispose();
                WatcherList.Clear();
            }
        }
        /// <summary>
        /// Realtime copies go into the plan's mirror and set LastSyncTime only: LastBackupTime keeps
        /// naming the last full backup, whose record (.EliteMeta\Data\ID\time.ini) Restore reads.
        /// Each source folder gets a recursive watcher, and each single file gets a watcher on its
        /// parent folder filtered to its name. Sources that do not exist are skipped silently.
        /// </summary>
        public void SetRealtimeBackup()
        {
            // 為每個選擇的項目增加 File Wacther
            foreach (string path in s_fileList)
            {
                // 資料夾
                if (System.IO.Directory.Exists(path))
                {
                    // A folder source gets one watcher on the whole tree, and it stays active from
                    // this point on.
                    try
                    {
                        var watcher = new System.IO.FileSystemWatcher();
                        // DirectoryName lets folder creations and renames raise Created and
                        // Renamed. LastWrite raises Changed both for edited files and for folders
                        // whose contents change.
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                        watcher.Path = path;
                        watcher.Changed += new System.IO.FileSystemEventHandler(FolderOnChanged);
                        watcher.Created += new System.IO.FileSystemEventHandler(FolderOnCreated);
                        watcher.Renamed += new System.IO.RenamedEventHandler(FolderOnRenamed);
                        watcher.Error += new System.IO.ErrorEventHandler(Watcher_Error);
                        watcher.IncludeSubdirectories = true;
                        watcher.EnableRaisingEvents = true;
                        // A 16384-byte buffer for pending notifications. When it overflows, the
                        // watcher raises Error, which Watcher_Error reports.
                        watcher.InternalBufferSize = 16384;
                        GC.KeepAlive(watcher);
                        // The list holds the reference that keeps the watcher alive for as long as
                        // this instance is alive.
                        WatcherList.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        // A failed watcher is only logged. The loop goes on with the next source.
                        AppLog.LogEX("Add folder Watcher Fail", "FileName:" + path + ", Exception:" + ex.ToString());
                    }
                }
                // 檔案
                else if (System.IO.File.Exists(path))
                {
                    try
                    {
                        // A single-file source handles only Changed, so deleting or renaming that
                        // file is not mirrored.
                        var watcher = new System.IO.FileSystemWatcher();
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        watcher.Changed += new System.IO.FileSystemEventHandler(FileOnChanged);
                        watcher.Error += new System.IO.ErrorEventHandler(Watcher_Error);
                        // For "D:\Docs\a.txt" the filter becomes "a.txt" and the path becomes
                        // "D:\Docs\", with the trailing backslash kept.
                        watcher.Filter = path.Substring(path.LastIndexOf('\\') + 1);
                        watcher.Path = path.Substring(0, path.Length - watcher.Filter.Length);
                        watcher.EnableRaisingEvents = true;
                        GC.KeepAlive(watcher);
                        WatcherList.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Add File Watcher Fail", "FileName:" + path + ", Exception:" + ex.ToString());
                    }
                }
            }
        }

        
        /// <summary>
        /// Sends the watcher's exception as a tracking event. Each call replaces the shared static
        /// tracker, and any error while reporting is swallowed so that the watcher callback does
        /// not throw.
        /// </summary>
        private void Watcher_Error(object source, System.IO.ErrorEventArgs e)
        {
            try
            {
                BackupProcess.Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
                BackupProcess.Gtracker.trackEventAsync(Category.CommonAction, "File Watcher Internal Error", e.GetException().ToString());
            }
            catch
            { }
        }

        /// <summary>
        /// Handles Changed from folder watchers. A folder change copies that folder's tree again,
        /// and a file change copies the file. A folder change is skipped when the previous handled
        /// event came from this same watcher; an event from another watcher in between allows it
        /// again.
        /// </summary>
        private void FolderOnChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            var watcher = (System.IO.FileSystemWatcher)sender;
            // 如果是資料夾
            if (System.IO.Directory.Exists(e.FullPath))
            {
                if (watcher == currentHandlingWatcher)
                    return;
                
                // 若資料夾裡面的檔案有變更 則進行遞迴備份
                try
                {
                    // Each file in the tree costs a three-second wait in RealTimeFileCopy, so a
                    // folder of 20 files holds this callback for at least 60 seconds.
                    RealTimeRecursiveCopy(e.FullPath);
                }
                catch (Exception ex)
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
                
            }
            // 如果是檔案
            else if (System.IO.File.Exists(e.FullPath))
            {
                // The first change to the file the last Created event just copied is ignored,
                // since Created already copied it; later changes are copied.
                if (e.FullPath.Equals(current_created))
                {
                    // Clearing the marker means the next change to this file is copied.
                    current_created = string.Empty;
                    return;
                }

                // Overwrites the mirror copy under its own name. RealTimeFileCopy records
                // LastSyncTime itself.
                RealTimeFileCopy(e.FullPath);
            }
            // Remembered so that the next folder change from this watcher is skipped.
            currentHandlingWatcher = watcher;
        }
        /// <summary>
        /// A new folder is copied recursively and a new file is copied. On success the plan is
        /// marked Result 1 with a fresh LastSyncTime, and both realtime flags in global_var are
        /// raised. Failures are logged, and the registry is left as it was.
        /// </summary>
        private void FolderOnCreated(object sender, System.IO.FileSystemEventArgs e)
        {
            // 如果是檔案
            var watcher = (System.IO.FileSystemWatcher)sender;

            if (System.IO.Directory.Exists(e.FullPath))
            {
                try
                {
                    RealTimeRecursiveCopy(e.FullPath);
                    RegistryKey Plankey = null;
                    Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                    Plankey.SetValue("Result", 1);
                    // Same stamp format as the backup times, so LastSyncTime and LastBackupTime
                    // sort alike.
                    string Time = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    Plankey.SetValue("LastSyncTime", Time);
                    global_var.bNewRealtimeBackupPass = true;
                    global_var.bNewRealtimeBackupPassBackupPage = true;
                }
                catch (Exception ex)
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            else if (System.IO.File.Exists(e.FullPath))
            {
                try
                {
                    RealTimeFileCopy(e.FullPath);
                    RegistryKey Plankey = null;
                    Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                    Plankey.SetValue("Result", 1);
                    string Time = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    Plankey.SetValue("LastSyncTime", Time);
                    global_var.bNewRealtimeBackupPass = true;
                    global_var.bNewRealtimeBackupPassBackupPage = true;
                }
                catch (Exception ex)
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            // current_created is set for folders too, but only the file branch of FolderOnChanged
            // compares against it.
            currentHandlingWatcher = watcher;
            current_created = e.FullPath;
        }
        /// <summary>
        /// A rename copies the item again under its new name. The copy under the old name stays in
        /// the mirror, because nothing deletes it. A rename whose old path is the watched folder
        /// itself is ignored.
        /// </summary>
        private void FolderOnRenamed(object sender, System.IO.RenamedEventArgs e)
        {
            //檔名或資料夾修改

            var watcher = (System.IO.FileSystemWatcher)sender;

            //只針對檔案與資料夾名稱改變
            if (e.OldFullPath.Equals(watcher.Path))
                return;

            //資料夾
            if (System.IO.Directory.Exists(e.FullPath))
            {
                try
                {
                    // The renamed folder's whole tree is copied, with the three-second wait per
                    // file.
                    RealTimeRecursiveCopy(e.FullPath);
                    RegistryKey Plankey = null;
                    Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                    Plankey.SetValue("Result", 1);
                    string Time = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    Plankey.SetValue("LastSyncTime", Time);
                    global_var.bNewRealtimeBackupPass = true;
                    global_var.bNewRealtimeBackupPassBackupPage = true;
                }
                catch (Exception ex)
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            //檔案
            else if (System.IO.File.Exists(e.FullPath))
            {
                // This branch has no catch of its own. RealTimeFileCopy logs its own errors, but a
                // failure opening or writing the plan key leaves the handler.
                RealTimeFileCopy(e.FullPath);
                RegistryKey Plankey = null;
                Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                Plankey.SetValue("Result", 1);
                string Time = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                Plankey.SetValue("LastSyncTime", Time);
                global_var.bNewRealtimeBackupPass = true;
                global_var.bNewRealtimeBackupPassBackupPage = true;
            }
        }
        /// <summary>
        /// Handles changes to single-file sources. Each change is stored as a new time-stamped copy
        /// inside the last full backup's folder, while folder sources overwrite their mirror copy.
        /// </summary>
        private void FileOnChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            //當檔案有修改執行動作

            if (e.ChangeType == System.IO.WatcherChangeTypes.Changed)
            {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                string dirName = fileInfo.DirectoryName;

                // dirName is the source file's own folder.
                if (!System.IO.Directory.Exists(dirName))
                {
                    System.IO.Directory.CreateDirectory(dirName);
                }

                try
                {
                    RegistryKey Plankey = null;
                    Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                    // Before any full backup LastBackupTime is missing. Path.Combine then throws
                    // on the null, so the change is only logged.
                    s_LastBackupTime = Plankey.GetValue("LastBackupTime") as string;
                    s_LastSyncTime = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

                    // Remove(1, 1) drops the colon, so "D:\Docs\a.docx" becomes "D\Docs\a.docx"
                    // under destination\plan\last-backup-time.
                    string TempCpy_Path = System.IO.Path.Combine(s_PlanDest, s_PlanName, s_LastBackupTime, e.FullPath.Remove(1, 1));

                    // The sync time goes in front of the last five characters. "report.docx"
                    // becomes "report" + time + ".docx", while "a.txt" has only five characters,
                    // so the time goes in front of the whole name.
                    TempCpy_Path = TempCpy_Path.Remove(TempCpy_Path.Length - 5) + s_LastSyncTime +
                                   TempCpy_Path.Substring(TempCpy_Path.Length - 5);

                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(TempCpy_Path));
                    // Overwrite is allowed. Names differ by the second, so only two changes within
                    // the same second replace each other.
                    System.IO.File.Copy(e.FullPath, TempCpy_Path, true);

                    Plankey.SetValue("Result", 1);
                    string Time = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    Plankey.SetValue("LastSyncTime", Time);
                    global_var.bNewRealtimeBackupPass = true;
                    global_var.bNewRealtimeBackupPassBackupPage = true;
                }
                catch (Exception ex)
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
        }
        //刪除舊的備份紀錄
        private void DeleteOldBackup()
        {
            //刪除.EliteMeta中舊的備份紀錄==>開始
            string metaPath = s_PlanDest.Substring(0, 2) + "\\.EliteMeta\\Data\\" + s_ID;
            if (System.IO.Directory.Exists(metaPath))
            {
                try
                {
                    // Recursive delete of every record ini for this plan on that drive.
                    System.IO.Directory.Delete(metaPath, true);
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Delete Old Backup ini data error, exception:", ex.ToString());
                }
            }

            //刪除.EliteMeta中舊的備份紀錄==>結束

            //刪除目的資料夾中的檔案
            string BackupFolderPath = System.IO.Path.Combine(s_PlanDest, s_PlanName);
            // Path.Combine with one argument returns it unchanged, so this equals
            // BackupFolderPath. GetDirectories returns only children, so the comparison below
            // never matches and every subfolder is deleted.
            string BackupFolderPath_New = System.IO.Path.Combine(BackupFolderPath);
            if (System.IO.Directory.Exists(BackupFolderPath))
            {
                try
                {
                    string[] folders = System.IO.Directory.GetDirectories(BackupFolderPath, "*", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (string directory in folders)
                    {
                        if (!directory.Equals(BackupFolderPath_New))
                            System.IO.Directory.Delete(directory, true);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Delete Old Backup Data files error, exception:", ex.ToString());
                }
            }
            //舊備份的ini刪除
            string AppDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GarnoVia", s_ID);
            // The same folder as AppTempPath plus the plan ID, where BackupSuccess writes one ini
            // per run.
            if (System.IO.Directory.Exists(AppDataPath))
            {
                string DestAll = System.IO.Path.Combine(s_PlanDest, s_PlanName);
                DirectoryInfo targetDI = new DirectoryInfo(AppDataPath);
                foreach (FileInfo fi in targetDI.GetFiles("*.ini"))
                {
                    // The ini for the current run is kept. Any other ini name, which is a time
                    // stamp, also names a destination folder to remove.
                    if (!Path.GetFileNameWithoutExtension(fi.Name).Equals(s_BackupTime))
                    {
                        string oldBackupPath = System.IO.Path.Combine(DestAll, Path.GetFileNameWithoutExtension(fi.Name));

                        try
                        {
                            if (System.IO.Directory.Exists(oldBackupPath))  //刪除純資料(非7z模式)
                            {
                                System.IO.Directory.Delete(oldBackupPath, true);
                            }
                            System.IO.File.Delete(fi.FullName);  //刪除任務ini
                        }
                        catch(Exception ex)
                        {
                            AppLog.LogEX("Delete Old Backup", ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With 5 GB free and an 8 GB plan, it returns not enough space with the destination
        /// present. When GetTotalFreeSpace returns -1 because the drive is absent or not ready, it
        /// returns both flags false. Free space equal to the plan size counts as enough.
        /// </summary>
        public BackupProcess.DestinationStatus CheckSizeEnough()
        {
            long dstfreeSPace = GetTotalFreeSpace(s_PlanDest.Substring(0, 3));
            if (dstfreeSPace < l_PlanSize)
            {
                //如果得不到可用空间，返回-1
                if (dstfreeSPace < 0)
                {
                    var _ret = new DestinationStatus
                    {
                        EnoughSpace = false ,
                        DesinationExist = false
                    };
                    return _ret;
                }
                else
                {
                    var _ret = new DestinationStatus
                    {
                        EnoughSpace = false ,
                        DesinationExist = true
                    };
                    return _ret;
                }
            }
            else
            {
                var _ret = new DestinationStatus
                {
                    EnoughSpace = true ,
                    DesinationExist = true
                };
                return _ret;
            }
        }

        /// <summary>
        /// Mirrors a folder tree, subfolders first and then files, through RealTimeFileCopy. Only
        /// subfolders whose path contains "$RECYCLE.BIN" in that exact case are skipped. None of
        /// the exclusion lists apply, so temporary files are mirrored as well.
        /// </summary>
        public void RealTimeRecursiveCopy(string sourcePath)
        {
            if (System.IO.Directory.Exists(sourcePath))
            {
                try
                {
                    //先處理此資料夾底下的其他資料夾
                    foreach (string directory in System.IO.Directory.GetDirectories(sourcePath))
                    {
                        if(!directory.Contains("$RECYCLE.BIN"))
                            RealTimeRecursiveCopy(directory);
                    }
                    //再處理此資料夾下的檔案
                    foreach (string file in System.IO.Directory.GetFiles(sourcePath))
                    {
                        RealTimeFileCopy(file);
                    }
                }
                catch (UnauthorizedAccessException ee)
                {
                    // Access denied stops this folder's remaining subfolders and files. Only the
                    // exception message is kept, once per distinct message.
                    if (!ErrorPaths.Contains(ee.Message))
                        ErrorPaths.Add(ee.Message);
                }
            }

            // Lets a single file path be passed in and copied directly.
            if (System.IO.File.Exists(sourcePath))
                RealTimeFileCopy(sourcePath);
        }

        /// <summary>
        /// Copies one file into destination\plan under its source folder without the colon. For
        /// example, "D:\Docs\a.txt" goes to "&lt;dest&gt;\&lt;plan&gt;\D\Docs\a.txt", the same
        /// place FileCopy uses, so a mirror copy replaces the full backup's copy. Every call first
        /// blocks its thread for three seconds. Errors are logged and not rethrown.
        /// </summary>
        public void RealTimeFileCopy(string sourcePath,bool IsChangedFile = false)
        {
            System.Threading.Thread.Sleep(3000);    //wait 3 secend
            try
            {
                FileInfo fi = new FileInfo(sourcePath);
                RegistryKey Plankey = null;
                Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
                // Read only so that the error log below can show it.
                s_LastBackupTime = Plankey.GetValue("LastBackupTime") as string;
                string TempCpy_Path = System.IO.Path.Combine(s_PlanDest, s_PlanName, fi.DirectoryName.Remove(1, 1));
                if (!System.IO.Directory.Exists(TempCpy_Path))
                {
                    System.IO.Directory.CreateDirectory(TempCpy_Path);
                }
                s_LastSyncTime = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string copyFileName = string.Empty;
                if (IsChangedFile)
                    copyFileName = fi.Name.Remove(fi.Name.Length - 4) + s_LastSyncTime + fi.Name.Substring(fi.Name.Length - 4);
                else
                    copyFileName = fi.Name;

                System.IO.File.Copy(sourcePath, System.IO.Path.Combine(TempCpy_Path, copyFileName), true);
                // Stored as a string value, in the same stamp format the handlers use.
                Plankey.SetValue("LastSyncTime", s_LastSyncTime, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                AppLog.LogEX("RealTimeFileCopy Error", "s_PlanDest = " + s_PlanDest +
                                                       " s_PlanName = " + s_PlanName +
                                                       " s_LastBackupTime = " + s_LastBackupTime +
                                                       " sourcePath = " + sourcePath);
                AppLog.LogEX("RealTimeFileCopy Error", ex.ToString());
            }

        }
        /// <summary>
        /// Copies nothing itself. It walks a source and adds every file that passes the filters to
        /// AllFileList, counting them in d_UpdateFileCount, so that CopyThreadFunction can copy
        /// them afterwards. The top-level source folder is never checked against ExcludedFiles;
        /// only its subfolders are.
        /// </summary>
        public void recursiveCopy(string sourcePath)
        {
            // 如果是資料夾
            if (System.IO.Directory.Exists(sourcePath))
            {

                try
                {
                    //先處理此資料夾底下的其他資料夾
                    foreach (string directory in System.IO.Directory.GetDirectories(sourcePath))
                    {
                        // A subfolder whose full path contains any ExcludedFiles entry, ignoring
                        // case, is skipped with everything under it.
                        if (ExcludedFiles.Any(s => directory.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        {
                            continue;
                        }

                        //遞迴備份子資料夾
                        recursiveCopy(directory);
                    }
                    //再處理此資料夾下的檔案
                    foreach (string file in System.IO.Directory.GetFiles(sourcePath))
                    {
                        //排除檔案類型
                        if (ExcludedExtensions.Any(s => System.IO.Path.GetExtension(file).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        {
                            continue;
                        }
                        //排除檔名結尾類型
                        if (ExcludedEnds.Any(s => file.EndsWith(s, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            continue;
                        }
                        // The list keeps scan order: each folder's subfolders come first, then its
                        // own files.
                        AllFileList.Add(file);
                        d_UpdateFileCount += 1;
                    }
                }
                catch (UnauthorizedAccessException ee)
                {
                    // Access denied ends the scan of this folder only. The calls for sibling
                    // folders have already returned or still go ahead.
                    if (!ErrorPaths.Contains(ee.Message))
                        ErrorPaths.Add(ee.Message);
                }
            }

            // 如果是檔案
            if (System.IO.File.Exists(sourcePath))
            {
                //排除檔案類型
                if (ExcludedExtensions.Any(s => System.IO.Path.GetExtension(sourcePath).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                {
                    return;
                }
                //排除檔名結尾類型
                if (ExcludedEnds.Any(s => sourcePath.EndsWith(s, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return;
                }

                AllFileList.Add(sourcePath);
                d_UpdateFileCount += 1;
            }
        }

        /// <summary>
        /// Both files are read in full and hashed. A missing file hashes to an empty string, so a
        /// missing destination never matches an existing source.
        /// </summary>
        private bool sha256Check(string source, string dest)
        {
            return sha256Checksum(source).SequenceEqual(sha256Checksum(dest));
        }
        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex characters without dashes, or an empty string
        /// when the file does not exist.
        /// </summary>
        private string sha256Checksum(string s)
        {
            if (!System.IO.File.Exists(s))
                return "";

            using (var sha256 = SHA256.Create())
            {
                using (var stream = System.IO.File.OpenRead(s))
                {
                    return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }
        /// <summary>
        /// Copies one file into destination\plan\&lt;source folder without colon&gt;, but only when
        /// the SHA-256 of source and target differ. A re-run therefore rewrites only changed files
        /// in place. The same filters as the scan are applied, so any path can be passed in.
        /// </summary>
        public void FileCopy(string sourcePath)
        {
            //排除檔案類型
            if (ExcludedExtensions.Any(s => System.IO.Path.GetExtension(sourcePath).IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                return;
            }
            //排除檔名結尾類型
            if (ExcludedEnds.Any(s => sourcePath.EndsWith(s, StringComparison.CurrentCultureIgnoreCase)))
            {
                return;
            }

            // Path.Combine with a single argument returns the path unchanged.
            Alphaleonis.Win32.Filesystem.FileInfo fi = new Alphaleonis.Win32.Filesystem.FileInfo(System.IO.Path.Combine(sourcePath));
            string TempCpy_Path = Alphaleonis.Win32.Filesystem.Path.Combine(s_PlanDest, s_PlanName, fi.DirectoryName.Remove(1, 1));
            string TempCpy_FilePath = Alphaleonis.Win32.Filesystem.Path.Combine(TempCpy_Path, fi.Name);
            // The folder is created outside the try. A failure here reaches CopyThreadFunction and
            // fails the whole backup.
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(TempCpy_Path))
            {
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(TempCpy_Path);
            }
            try
            {
                if (!sha256Check(sourcePath, TempCpy_FilePath))
                {
                    s_CurrentFileName = sourcePath;
                    fi.CopyTo(TempCpy_FilePath, true);
                }
                // The percentage is taken before counting this file and cut to three decimals.
                // With 1 of 3 files done: 33.333… × 1000 = 33333.3, floored to 33333, then / 1000
                // gives 33.333.
                System.IO.File.AppendAllText(LogFile, "[" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] " + sourcePath + " -----" + SizeConverter.GetBytesReadable(fi.Length).Replace(" ", "") + " " + ((Math.Floor((d_CurrentFileCount / d_PlanFileCount) * 100.0 * 1000.0) / 1000.0).ToString()) + "%\r\n");
                // Counters and size advance even when the hashes match and nothing is copied. A
                // file that throws is not counted.
                l_currentSize += fi.Length;
                d_CurrentFileCount += 1;

            }
            catch (Exception ee)
            {
                // The message, not the path, is recorded once. The run goes on with the next file.
                if (!ErrorPaths.Contains(ee.Message))
                    ErrorPaths.Add(ee.Message);
            }

        }
        /// <summary>
        /// Streams source into destination in 512 KB blocks (2^19 = 524288 bytes). Both files are
        /// opened with FileShare.None, and the destination is created or truncated. The source is
        /// left in place.
        /// </summary>
        static void FMove(string source, string destination)
        {
            // 512KB buffer
            int bytes = (int)Math.Pow(2, 19);
            byte[] buffer = new byte[bytes];

            using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None, bytes))
            using (var sourceRead = new BinaryReader(sourceStream))
            using (var destinationStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, bytes))
            using (var destinationWrite = new BinaryWriter(destinationStream))
            {
                while (true)
                {
                    int read = sourceRead.Read(buffer, 0, bytes);
                    // Read returns 0 only at end of file, which ends the loop.
                    if (read == 0) break;
                    destinationWrite.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Returns the free bytes of the ready drive whose Name equals driveName, or -1. The match
        /// is an exact, case-sensitive comparison, so "e:\" does not match a drive named "E:\".
        /// </summary>
        private long GetTotalFreeSpace(string driveName)
        {
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.IsReady == true)
                {
                    if (drive.Name == driveName)
                    {
                        return drive.TotalFreeSpace;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Attaches the Back-up-now window, which then receives progress and the finish call.
        /// </summary>
        public void SetUIWindow(BackupNow bk)
        {
            bkUI = bk;
            IsBackgroundExecute = false;
        }

        /// <summary>
        /// Attaches the scheduled-task window, which is used whenever bkUI is null.
        /// </summary>
        public void SetTaskWindow(ScheduleTaskWindow tk)
        {
            taskUI = tk;
            IsBackgroundExecute = false;
        }

        /// <summary>
        /// Plain-copy worker. It first scans all sources into AllFileList, then copies each file,
        /// then records success and tells the window. An abort from Cancel or BackupFailed ends in
        /// the empty ThreadAbortException catch, and the runtime raises that exception again at the
        /// end of the catch, so the thread still stops.
        /// </summary>
        public void CopyThreadFunction()
        {
            string now = string.Empty;
            // Cleared so that a second run on the same instance starts from an empty list.
            AllFileList.Clear();
            d_UpdateFileCount = 0;
            try
            {
                foreach (string sourcePath in s_fileList)
                {
                    now = sourcePath;
                    recursiveCopy(sourcePath);
                }
                // The scanned count replaces the registry count as the progress denominator. If
                // the registry says 120 but 118 files pass the filters, progress runs against 118.
                if (d_UpdateFileCount != d_PlanFileCount)
                {
                    d_PlanFileCount = d_UpdateFileCount;
                }
                foreach (string file in AllFileList)
                {
                    FileCopy(file);
                }
                // BackupSuccess runs before the timer stops, so progress updates can continue
                // while its dialog is open.
                BackupSuccess();
                CopyTimer.Stop();
                if (bkUI != null)
                    bkUI.PlanFinish();
                else
                    taskUI.PlanFinish();
                System.IO.File.AppendAllText(LogFile, "[" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] 100%\r\n");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Passing false takes the error path, with its message and possible deletion,
                // rather than the user-abort path.
                BackupFailed(false);
                if (bkUI != null)
                {
                    // Only Back-up-now runs report the failure event. BackupMode "OTB" selects
                    // which event name is used.
                    parameters.Add(EventParameter.Result , Result.Fail);
                    parameters.Add(EventParameter.Reason , global_var.BackupMode + "-" + e.ToString());
                    if (global_var.BackupMode == "OTB")
                    {
                        GA4tracker.trackEventAsync(EventName.OTBResult , ref parameters);
                    }
                    else
                    {
                        GA4tracker.trackEventAsync(EventName.BackupResult , ref parameters);
                    }                  
                }
                foreach (string item in ErrorPaths)
                {
                    AppLog.LogEM(s_PlanName, item);
                }
                AppLog.LogCF("Failed Item:" + now);
                AppLog.LogCF("Exception:" + e.ToString());
            }

        }

        /// <summary>
        /// Records a finished run. It writes Result 1 and LastBackupTime/LastSyncTime from JobTime,
        /// writes the run's ini under AppTempPath\ID, and copies it into
        /// &lt;drive&gt;\.EliteMeta\Data\ID. It then rewrites the plan's task ini under
        /// .EliteMeta\Info. It runs on the worker thread, so any exception here lands in that
        /// thread's catch and turns the run into a failure.
        /// </summary>
        public void BackupSuccess()
        {
            RegistryKey Plankey = null;
            Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
            Plankey.SetValue("Result", 1);
            Plankey.SetValue("LastBackupTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            Plankey.SetValue("LastSyncTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));

            string backupSaveFolder = System.IO.Path.Combine(AppTempPath, s_ID);
            if (!System.IO.Directory.Exists(backupSaveFolder))
            {
                System.IO.Directory.CreateDirectory(backupSaveFolder);
            }
            string INI_SECTION = "Backup Information";
            RWIni RWIni = new RWIni(System.IO.Path.Combine(backupSaveFolder, s_BackupTime) + ".ini");
            RWIni.WriteValue(INI_SECTION, "ID", s_ID);
            RWIni.WriteValue(INI_SECTION, "Time", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            // For copy plans this is the scanned count. For zip plans it is still the value read
            // from the registry.
            RWIni.WriteValue(INI_SECTION, "FileCount", d_PlanFileCount.ToString());
            RWIni.WriteValue(INI_SECTION, "FileSize", l_PlanSize.ToString());
            RWIni.WriteValue(INI_SECTION, "Destination", s_PlanDest);
            RWIni.WriteValue(INI_SECTION, "Compress", s_Compress);
            RWIni.WriteValue(INI_SECTION, "Encrypt", s_Encrypt);
            RWIni.WriteValue(INI_SECTION, "Module", TextEncrypt.MD5Hasher(s_Encryptkey, 3));
            RWIni.WriteValue(INI_SECTION, "PlanName", s_PlanName);

            AppLog.LogPN(s_PlanName, Win_Elite_App.Resources.Resources.MSG_BackupCompleted);

            // FileCount must exist as a DWORD, because the unboxing cast throws on null. For
            // example, a stored 100 against 102 files handled asks the user whether to store the
            // new totals.
            if (d_CurrentFileCount != Convert.ToDouble((int)Plankey.GetValue("FileCount")) ||
                l_currentSize != l_PlanSize)
            {
                // Invoke blocks the worker until the dialog has been answered on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only a Back-up-now run has the dialog; a task run has its own window.
                    if (bkUI != null)
                        BackupPg.bkNowDialog.Visibility = Visibility.Hidden;
                    if (MessageDialog.MessageDialogwithYesNo(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_TaskInfoChange))
                    {
                        // Stored as DWORD and QWORD because SetupPlanContents unboxes FileCount as
                        // int and FileSize as long.
                        Plankey.SetValue("FileCount", (int)d_CurrentFileCount, RegistryValueKind.DWord);
                        Plankey.SetValue("FileSize", l_currentSize, RegistryValueKind.QWord);
                        RWIni.WriteValue(INI_SECTION, "FileCount", d_CurrentFileCount.ToString());
                        RWIni.WriteValue(INI_SECTION, "FileSize", l_currentSize.ToString());
                        // Must be reset because GetFolderCount only adds to it.
                        folderCount = 0;
                        updateFolderCount(s_fileList);
                        Plankey.SetValue("FolderCount", folderCount, RegistryValueKind.DWord);
                        RWIni.WriteValue(INI_SECTION, "FolderCount", folderCount.ToString());
                    }
                    if (bkUI != null)
                        BackupPg.bkNowDialog.Close();
                });
            }
            // The first two characters, for example "E:", put the metadata folder at the root of
            // the destination drive.
            string backupFolder = s_PlanDest.Substring(0, 2) + "\\.EliteMeta";
            if (!System.IO.Directory.Exists(backupFolder))
            {
                System.IO.Directory.CreateDirectory(backupFolder);
            }
            System.IO.DirectoryInfo dirInfo = new DirectoryInfo(backupFolder);
            // Sets the Hidden attribute only when it is missing and leaves the other attributes as
            // they are.
            if ((dirInfo.Attributes & System.IO.FileAttributes.Hidden) != System.IO.FileAttributes.Hidden)
                dirInfo.Attributes |= FileAttributes.Hidden;

            string infoFolder = System.IO.Path.Combine(backupFolder, "Info");
            string dataFolder = System.IO.Path.Combine(backupFolder, "Data", s_ID);
            if (!System.IO.Directory.Exists(infoFolder))
            {
                System.IO.Directory.CreateDirectory(infoFolder);
            }
            if (!System.IO.Directory.Exists(dataFolder))
            {
                System.IO.Directory.CreateDirectory(dataFolder);
            }
            infoFolder += @"\" + s_ID + ".ini";
            dataFolder += @"\" + s_BackupTime + ".ini";
            // Copy without overwrite throws IOException if a record with this stamp already exists
            // on that drive.
            System.IO.File.Copy(RWIni.path, dataFolder);

            RWIni taskINI = new RWIni(infoFolder);
            string INI_SECTION_TASK = "Task Info";
            taskINI.WriteValue(INI_SECTION_TASK, "ID", s_ID);
            taskINI.WriteValue(INI_SECTION_TASK, "FileCount", d_PlanFileCount.ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "FileSize", l_PlanSize.ToString());
            // FolderCount, Compress, Encrypt, Description and the four Schedule values are read
            // with ToString, so each must exist on the plan key or this throws.
            taskINI.WriteValue(INI_SECTION_TASK, "FolderCount", Plankey.GetValue("FolderCount").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "Destination", s_PlanDest);
            taskINI.WriteValue(INI_SECTION_TASK, "Compress", Plankey.GetValue("Compress").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "Encrypt", Plankey.GetValue("Encrypt").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "Module", TextEncrypt.MD5Hasher(s_Encryptkey, 3));
            taskINI.WriteValue(INI_SECTION_TASK, "Name", s_PlanName);
            taskINI.WriteValue(INI_SECTION_TASK, "Description", Plankey.GetValue("Description").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "ScheduleType", Plankey.GetValue("ScheduleType").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "ScheduleTime", Plankey.GetValue("ScheduleTime").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "ScheduleDayOfMonth", Plankey.GetValue("ScheduleDayOfMonth").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "ScheduleDayOfWeek", Plankey.GetValue("ScheduleDayOfWeek").ToString());
            taskINI.WriteValue(INI_SECTION_TASK, "LastBackupTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            taskINI.WriteValue(INI_SECTION_TASK, "Result", "1");
        }

        /// <summary>
        /// Adds the subfolders of each folder source to folderCount. The source folders themselves
        /// are not counted, and file sources add nothing.
        /// </summary>
        public void updateFolderCount(string[] paths)
        {
            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                {
                    DirectoryInfo Dir_Info = new DirectoryInfo(path);
                    GetFolderCount(Dir_Info);
                }
            }
        }

        /// <summary>
        /// Counts subfolders depth first, skipping excluded ones together with their subtrees. Any
        /// exception, such as access denied, silently ends that branch and keeps the count reached
        /// so far.
        /// </summary>
        private void GetFolderCount(DirectoryInfo dir_info)
        {
            try
            {
                DirectoryInfo[] SubDirs = dir_info.GetDirectories();
                foreach (DirectoryInfo subdir_info in SubDirs)
                {
                    if (ExcludedFiles.Any(s => subdir_info.FullName.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0))
                    {
                        continue;
                    }
                    folderCount++;
                    GetFolderCount(subdir_info);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Static fields are shared by every instance. Watcher_Error replaces Gtracker and Start
        /// replaces GA4tracker.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;

        /// <summary>
        /// Checks that the destination's root, for example "E:\" for "E:\Backups", exists.
        /// Otherwise it shows a message, records the failure and returns without starting anything.
        /// It then sets up the run's log file and starts the worker for the plan type.
        /// </summary>
        public void Start()
        {
            GA4tracker = new GoogleTracker_GA4();
            if (!System.IO.Directory.Exists(System.IO.Path.GetPathRoot(s_PlanDest)))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseChooseAnotherOne);
                // No timer or worker exists yet, so BackupFailed only writes the result and
                // handles the window.
                BackupFailed(false);
                
                parameters.Add(EventParameter.Result , Result.Fail);
                parameters.Add(EventParameter.Reason , global_var.BackupMode + "-" + Win_Elite_App.Resources.Resources.MSG_PleaseChooseAnotherOne);
                if (global_var.BackupMode == "OTB")
                {
                    GA4tracker.trackEventAsync(EventName.OTBResult , ref parameters);
                }
                else
                {
                    GA4tracker.trackEventAsync(EventName.BackupResult , ref parameters);
                }                
                return;
            }
            s_BackupTime = JobTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // Logs go to BackupLogs\<plan name> beside the program, with one file per run named
            // after the stamp. LogFile must be set before the worker starts, because FileCopy and
            // FileAddToDic append to it.
            LogPath = Alphaleonis.Win32.Filesystem.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BackupLogs\\", s_PlanName);
            LogFile = Alphaleonis.Win32.Filesystem.Path.Combine(LogPath, s_BackupTime + ".txt");
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(LogPath))
            {
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(LogPath);
            }
           
            // Only plain copies use the 500 ms timer. Zip plans get progress from the compressor's
            // events instead.
            if (s_PlanType.Equals("0"))
            {
                CopyTimer = new System.Timers.Timer();
                CopyTimer.Interval = 500;
                if (bkUI != null)
                    CopyTimer.Elapsed += _CopyTimer_Elapsed;
                else
                    CopyTimer.Elapsed += _TaskCopyTimer_Elapsed;
                CopyTimer.Start();

                Thread thread = new System.Threading.Thread(this.CopyThreadFunction);
                current_thread = thread;
                thread.Start();
            }
            else if (s_PlanType.Equals("1"))
            {
                Thread thread = new System.Threading.Thread(() => this.CompressThreadFunction(false));
                current_thread = thread;
                thread.Start();
            }
            else if (s_PlanType.Equals("2"))
            {
                Thread thread = new System.Threading.Thread(() => this.CompressThreadFunction(true));
                current_thread = thread;
                thread.Start();
            }
        }

        //壓縮備份的封裝
        public void CompressThreadFunction(bool IsEncrypt = false)
        {
            // Zip worker. It builds a dictionary of archive entry names to source files, writes it
            // as one zip to destination\plan, then records success. With IsEncrypt, the hashed key
            // from SetupPlanContents becomes the archive password. A failure disposes the stream,
            // records the failure, and logs the collected errors and the last source handled.
            string now = string.Empty;
            FileStream recieverStream = null;
            try
            {
                //##壓縮
                // The package puts 7z.dll in an x86 and an x64 folder beside the program.
                SharpSevenZipBase.SetLibraryPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll"));
                SharpSevenZipCompressor compressor;
                // Keys are entry names inside the archive, and values are source paths, as built
                // by FileAddToDic.
                Dictionary<string, string> filesDictionary = new Dictionary<string, string>();

                foreach (string sourcePath in s_fileList)
                {
                    now = sourcePath;
                    recursiveAddToDic(sourcePath, filesDictionary);
                }
                // Both names hold the same zip format; only the extension shows whether a password
                // is set.
                string recieverPath = Path.Combine(s_PlanDest, s_PlanName);
                string recieverFile = Path.Combine(recieverPath, "backup.zip"); //不加密
                if (IsEncrypt)
                    recieverFile = Path.Combine(recieverPath, "backup.enc");    //加密

                if (!Directory.Exists(recieverPath))
                {
                    Directory.CreateDirectory(recieverPath);
                }

                // FileMode.Create overwrites an earlier archive at the same path. The stream is
                // disposed on success and, on failure, before the failure handling runs.
                recieverStream = new FileStream(recieverFile, FileMode.Create);
                compressor = new SharpSevenZipCompressor
                {
                    CompressionMethod = SharpSevenZip.CompressionMethod.Ppmd,
                    CompressionLevel = CompressionLevel.Normal,
                    CompressionMode = CompressionMode.Create,
                    DirectoryStructure = true,
                    PreserveDirectoryRoot = false,
                    ArchiveFormat = OutArchiveFormat.Zip,
                    // AES-256 rather than the legacy zip cipher; the restore reads either.
                    ZipEncryptionMethod = ZipEncryptionMethod.Aes256
                };
                // The Back-up-now window gets a file name and percent per file. The task window
                // gets overall progress events.
                if (bkUI != null)
                    compressor.FileCompressionStarted += new EventHandler<FileNameEventArgs>(this.UpdateCompressFile);
                else
                    compressor.Compressing += new EventHandler<ProgressEventArgs>(this.UpdateProgress);
                // EncryptKey is only set for type "2" plans.
                if (IsEncrypt)
                    compressor.CompressFileDictionary(filesDictionary, recieverStream, EncryptKey);
                else
                    compressor.CompressFileDictionary(filesDictionary, recieverStream);
                // Closed before BackupSuccess so that the archive is complete on disk before its
                // records are written.
                recieverStream.Dispose();
                BackupSuccess();
                if (bkUI != null)
                    bkUI.PlanFinish();
                else
                    taskUI.PlanFinish();
                System.IO.File.AppendAllText(LogFile, "[" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] 100%\r\n");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Closed first because BackupFailed may start deleting the plan folder that holds
                // this archive.
                if (recieverStream != null)
                    recieverStream.Dispose();
                BackupFailed(false);
                if (bkUI != null)
                {
                    parameters.Add(EventParameter.Result , Result.Fail);
                    parameters.Add(EventParameter.Reason , global_var.BackupMode + "-" + e.ToString());
                    if (global_var.BackupMode == "OTB")
                    {
                        GA4tracker.trackEventAsync(EventName.OTBResult , ref parameters);
                    }
                    else
                    {
                        GA4tracker.trackEventAsync(EventName.BackupResult , ref parameters);
                    }
                }
                foreach (string item in ErrorPaths)
                {
                    AppLog.LogEM(s_PlanName, item);
                }
                AppLog.LogCF("Failed Item:" + now);
                AppLog.LogCF("Exception:" + e.ToString());
            }


        }

        /// <summary>
        /// Runs on the compressor's thread. It passes the current file and its percent to the
        /// Back-up-now window.
        /// </summary>
        private void UpdateCompressFile(object sender, FileNameEventArgs e)
        {
            bkUI.UpdateUI(e.FileName, e.PercentDone);
        }

        /// <summary>
        /// Passes only the percent of a file event to the task window.
        /// </summary>
        private void UpdateCompressPercent(object sender, FileNameEventArgs e)
        {
            taskUI.UpdateUI(e.PercentDone);
        }

        /// <summary>
        /// Passes overall compression progress to the task window.
        /// </summary>
        private void UpdateProgress(object sender, ProgressEventArgs e)
        {
            taskUI.UpdateUI(e.PercentDone);
        }

        /// <summary>
        /// Adds every file under a folder source, or the file source itself, to the archive
        /// dictionary. Unlike recursiveCopy, no exclusion list is applied here.
        /// </summary>
        public void recursiveAddToDic(string sourcePath, Dictionary<string, string> fileDictionary)
        {
            // 如果是資料夾
            if (System.IO.Directory.Exists(sourcePath))
            {
                foreach (string file in GetFiles(sourcePath, "*"))
                {
                    FileAddToDic(file, fileDictionary);
                }

            }

            // 如果是檔案
            if (System.IO.File.Exists(sourcePath))
            {
                FileAddToDic(sourcePath, fileDictionary);
            }
        }

        /// <summary>
        /// Walks the tree without recursion, using a stack. It yields each folder's files, then
        /// pushes its subfolders, so they are visited last-pushed first. Files are produced lazily
        /// while the caller fills its dictionary. Only access-denied errors are caught and
        /// recorded; other IO errors reach the caller.
        /// </summary>
        public IEnumerable<string> GetFiles(string root, string searchPattern)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count != 0)
            {
                var path = pending.Pop();
                string[] next = null;
                try
                {
                    next = Directory.GetFiles(path, searchPattern);
                }
                catch (UnauthorizedAccessException ee)
                {
                    if (!ErrorPaths.Contains(ee.Message))
                        ErrorPaths.Add(ee.Message);
                }
                // next stays null when the file listing was denied, so only the subfolders of that
                // folder are tried.
                if (next != null && next.Length != 0)
                    foreach (var file in next)
                    {
                        yield return file;
                    }
                try
                {
                    next = System.IO.Directory.GetDirectories(path);
                    foreach (var subdir in next) pending.Push(subdir);
                }
                catch (UnauthorizedAccessException ee)
                {
                    if (!ErrorPaths.Contains(ee.Message))
                        ErrorPaths.Add(ee.Message);
                }
            }
        }

        /// <summary>
        /// Adds one file under its source path without the colon, so "D:\Docs\a.txt" is stored as
        /// "D\Docs\a.txt". Overlapping sources, such as a folder and a file inside it, add the same
        /// key twice, and Dictionary.Add throws ArgumentException, which fails the backup. Counters
        /// advance here, at listing time, and the log percentage uses the registry file count.
        /// </summary>
        public void FileAddToDic(string sourcePath, Dictionary<string, string> fileDictionary)
        {
            FileInfo fi = new FileInfo(sourcePath);
            // Path.Combine with one argument returns it as given.
            string TempCpy_Path = System.IO.Path.Combine(sourcePath.Remove(1, 1));


            System.IO.File.AppendAllText(LogFile, "[" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] " + sourcePath + " -----" + SizeConverter.GetBytesReadable(fi.Length).Replace(" ", "") + " " + ((Math.Floor((d_CurrentFileCount / d_PlanFileCount) * 100.0 * 1000.0) / 1000.0).ToString()) + "%\r\n");

            fileDictionary.Add(TempCpy_Path, sourcePath);
            d_CurrentFileCount += 1;
            l_currentSize += fi.Length;
        }

        /// <summary>
        /// Stops the timer and aborts the worker, ignoring any exception from Abort. It writes no
        /// result; BackupFailed is what marks the plan failed.
        /// </summary>
        public void Cancel()
        {
            if (CopyTimer != null)
                CopyTimer.Stop();
            if (current_thread != null && current_thread.IsAlive)
            {
                try
                {
                    current_thread.Abort();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Stops progress updates only. The worker keeps running.
        /// </summary>
        public void Exit()
        {
            if (CopyTimer != null)
                CopyTimer.Stop();
        }
        /// <summary>
        /// Runs on a timer thread every 500 ms and reads the counters while the worker is changing
        /// them. With 50 of 200 files done it reports 25.0. Errors are logged so that the timer
        /// keeps firing.
        /// </summary>
        private void _CopyTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                bkUI.UpdateUI(s_CurrentFileName, (d_CurrentFileCount / d_PlanFileCount) * 100.0);
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Update BackupNow Progress Error", ex.ToString());
            }
        }
        /// <summary>
        /// Same as the Back-up-now handler but without a file name, for the task window.
        /// </summary>
        private void _TaskCopyTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                taskUI.UpdateUI((d_CurrentFileCount / d_PlanFileCount) * 100.0);
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Update TaskBackup Progress Error", ex.ToString());
            }

        }


        /// <summary>
        /// Holds exception messages rather than paths, each kept once. The failure paths write them
        /// to the plan's log.
        /// </summary>
        public List<string> ErrorPaths = new List<string>();
        /// <summary>
        /// Filled by the recursiveCopy scan and consumed by CopyThreadFunction.
        /// </summary>
        public List<string> AllFileList = new List<string>();
        /// <summary>
        /// The file most recently handled by FolderOnCreated. FolderOnChanged ignores its next
        /// change once and then clears it.
        /// </summary>
        private string current_created = string.Empty;

        /// <summary>
        /// Archive password: the hash made in SetupPlanContents, set only for encrypted plans.
        /// </summary>
        private string EncryptKey = string.Empty;

        /// <summary>
        /// Event parameters for the failure report, filled in just before each tracking call.
        /// </summary>
        private Dictionary<string, string> parameters = new Dictionary<string, string>();
        private string LogPath = string.Empty;
        /// <summary>
        /// Set by Start. Every log line of the run is appended to this file.
        /// </summary>
        private string LogFile = string.Empty;
        /// <summary>
        /// The watcher whose event was handled last. FolderOnChanged uses it to skip folder changes
        /// from the same watcher.
        /// </summary>
        private System.IO.FileSystemWatcher currentHandlingWatcher;

        /// <summary>
        /// Marks the plan Result 2 and handles the window. CallByUI true logs a user abort, while
        /// false logs an error and shows the failure. A Back-up-now failure asks the user whether
        /// to delete destination\plan. A task run deletes it unless keepPlanFolder is set, so a zip
        /// plan's folder is always deleted, while a copy plan that has completed a backup before
        /// keeps it. Finally the worker is aborted.
        /// </summary>
        public void BackupFailed(bool CallByUI = true)
        {
            if (CopyTimer != null)
                CopyTimer.Stop();
            RegistryKey Plankey = null;
            Plankey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID);
            Plankey.SetValue("Result", 2);
            // A copy backup updates the plan folder in place, so after a completed backup the
            // folder holds that backup, and a task run keeps it.
            bool keepPlanFolder = s_PlanType == "0" && !string.IsNullOrEmpty(Plankey.GetValue("LastBackupTime") as string);
            if (!CallByUI)
            {
                AppLog.LogPN(s_PlanName, Win_Elite_App.Resources.Resources.MSG_ThereAreSomeErrorsBackupDidNotCompleted.ToString());
                // With no task window this is a Back-up-now run. Its dialog is hidden while the
                // question is shown and closed afterwards.
                if (taskUI == null)
                {
                    bkUI.FailedUIHandle();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (BackupPg.bkNowDialog != null)
                        {
                            BackupPg.bkNowDialog.Visibility = Visibility.Hidden;
                        }
                        // Yes deletes the plan folder on a separate thread, so the UI thread does
                        // not wait. Here the user decides, whatever keepPlanFolder says.
                        if (MessageDialog.MessageDialogwithYesNo(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.BackupFailRemove))
                        {
                            //刪除暫存區
                            Thread deletetemp = new System.Threading.Thread(this.DeleteFailTemp);
                            deletetemp.Start();
                        }
                        if (BackupPg.bkNowDialog != null)
                        {
                            BackupPg.bkNowDialog.Close();
                        }
                    });
                }
                else
                {
                    taskUI.FailedUIHandle();
                    if (!keepPlanFolder)
                    {
                        Thread deletetemp = new System.Threading.Thread(this.DeleteFailTemp);
                        deletetemp.Start();
                    }
                }

            }
            else
            {
                AppLog.LogPN(s_PlanName, Win_Elite_App.Resources.Resources.MSG_UserAbortedBackupDidNotCompleted);
            }
            // Task runs apply the same keepPlanFolder rule after a user abort too.
            if (taskUI != null && !keepPlanFolder)
            {
                Thread deletetemp = new System.Threading.Thread(this.DeleteFailTemp);
                deletetemp.Start();
            }

            // Exceptions from Abort are ignored. When the worker itself is the caller, this aborts
            // the calling thread.
            if (current_thread != null && current_thread.IsAlive)
            {
                try
                {
                    current_thread.Abort();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Deletes destination\plan with everything in it, including files or the archive from
        /// earlier backups. Failures, such as files still open, are only logged.
        /// </summary>
        public void DeleteFailTemp()
        {
            try
            {
                System.IO.Directory.Delete(Path.Combine(s_PlanDest, s_PlanName), true);
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Delete Fail Temp file Error", ex.ToString());
            }
        }
    }
}
