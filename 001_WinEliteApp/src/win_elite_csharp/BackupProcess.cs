/*
 * Runs one backup plan stored in the registry: a plain copy, a zip archive or a password-protected
 * archive of the listed sources, written into a per-run folder on the destination, with optional
 * real-time mirroring of later changes. SetupPlanContents must run first, since it loads the
 * sources, destination and flags into fields that Start, the worker threads and the watcher
 * handlers all read. Start picks a worker thread by plan type. The copy path feeds shared counters
 * that a 500 ms timer turns into progress, while the archive path reports through compressor
 * events. On success BackupSuccess records results in the registry, in a local ini and in a hidden
 * meta folder on the destination drive; on error BackupFailed marks the plan failed and may remove
 * the partial folder.
 */
using System;
using System.IO;
using SevenZip;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace win_elite_csharp
{
    /// <summary>
    /// Holds the state of a single backup job. One instance serves one plan ID, and its timestamp
    /// is fixed at construction, so a new job needs a new instance.
    /// </summary>
    public class BackupProcess
    {
        /// <summary>
        /// Result of CheckSizeEnough: whether the destination drive could be found and ready, and
        /// whether its free space covers the plan size.
        /// </summary>
        public struct DestinationStatus
        {
            public bool EnoughSpace;
            public bool DesinationExist;
        }

        public string s_PlanName = string.Empty;
        public string s_ID = string.Empty;
        /// <summary>
        /// "0" is a plain copy, "1" a compressed archive and "2" an encrypted archive; Start
        /// dispatches on this value and starts nothing while it is still empty.
        /// </summary>
        public string s_PlanType = string.Empty;
        public string s_PlanSize = string.Empty;
        public string s_FreeSpace = string.Empty;
        public string s_PlanDest = string.Empty;
        /// <summary>
        /// Plan size in bytes, read from the registry; compared with free space and with the bytes
        /// actually copied.
        /// </summary>
        public long l_PlanSize;
        /// <summary>
        /// Top-level source paths, one per line of the registry "Source" value; each may be a
        /// folder or a single file.
        /// </summary>
        public string[] s_fileList;
        public bool IsBackgroundExecute = true;
        public string s_BackupTime = string.Empty;
        public string s_CurrentFileName = string.Empty;
        public string s_Encryptkey = string.Empty;
        /// <summary>
        /// "0"/"1" flags copied into the backup information ini; they default to "0" when the
        /// registry flag is not "1".
        /// </summary>
        public string s_Compress = "0";
        public string s_Encrypt = "0";
		/// <summary>
		/// Local application data folder that holds a subfolder of per-run ini records for each
		/// plan ID.
		/// </summary>
		public string AppTempPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoVia");
        public string s_LastBackupTime = string.Empty;
        public string s_LastSyncTime = string.Empty;
        public BackupNow bkUI;
        public ScheduleTaskWindow taskUI;
        /// <summary>
        /// Captured when the object is created; the backup folder name, LastBackupTime and all ini
        /// timestamps of this job are formatted from it, so they match.
        /// </summary>
        private DateTime JobTime = DateTime.Now;
        /// <summary>
        /// Counts are doubles so the timer handlers can divide them directly into a percentage.
        /// </summary>
        public double d_PlanFileCount;
        public double d_CurrentFileCount;
        private ManualResetEvent _event = new ManualResetEvent(true);
        /// <summary>
        /// Worker thread started by Start; Pause, Resume, Cancel and BackupFailed all act on it.
        /// </summary>
        private System.Threading.Thread current_thread;
        /// <summary>
        /// Created only for plain-copy plans, so every caller checks it for null before stopping
        /// it.
        /// </summary>
        private System.Timers.Timer CopyTimer;

        //Watchers
        public List<FileSystemWatcher> WatcherList = new List<FileSystemWatcher>();
        /// <summary>
        /// Last watcher whose event was handled; FolderOnChanged uses it to skip directory change
        /// events from the same watcher.
        /// </summary>
        private FileSystemWatcher currentHandlingWatcher;
        /// <summary>
        /// Path of the file most recently handled by FolderOnCreated, used to swallow the Changed
        /// event that follows its creation once.
        /// </summary>
        private string current_created = string.Empty;
        public long l_currentSize;
        public int i_currentCount;

        /// <summary>
        /// Archive password derived from the stored key; it stays empty unless the plan's Encrypt
        /// flag is "1".
        /// </summary>
        private string EncryptKey = string.Empty;
        
		/// <summary>
		/// Loads the plan from its registry key into the fields and returns name, readable size,
		/// readable free space and plan type for display. The Source, Destination, FileSize,
		/// Compress and Encrypt values must exist: a missing one throws when it is split, cut,
		/// unboxed or turned into a string.
		/// </summary>
		public string[] SetupPlanContents(string ID)
        {
            s_ID = ID;
            RegistryKey regKey = null;
            // CreateSubKey opens the key if it exists and creates an empty one otherwise, so a
            // wrong ID yields missing values rather than an open failure.
            regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ID);
            string s_Source = regKey.GetValue("Source") as string;
            // Sources are separated by CRLF; blank lines are dropped. For example
            // "C:\Docs\r\n\r\nD:\a.txt" gives two entries.
            s_fileList = s_Source.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            s_PlanName = regKey.GetValue("Name") as string;
            s_PlanDest = regKey.GetValue("Destination") as string;
            s_Encryptkey = regKey.GetValue("EncryptKey") as string;
            // FileSize must be stored as a QWORD; unboxing any other kind into long throws
            // InvalidCastException.
            l_PlanSize = (long)regKey.GetValue("FileSize");
            s_PlanSize = BackupPg.GetBytesReadable(l_PlanSize);
            // The first three characters of the destination give the drive root in the "X:\" form
            // that GetTotalFreeSpace expects, e.g. "E:\Backups" gives "E:\".
            s_FreeSpace = BackupPg.GetBytesReadable(GetTotalFreeSpace(s_PlanDest.Substring(0, 3)));
            s_BackupTime = JobTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // FileCount is optional; without it the plan count stays 0 and progress percentages
            // divide by zero.
            if (regKey.GetValue("FileCount") != null)
            {
                int n_filecount = (int)regKey.GetValue("FileCount");
                d_PlanFileCount = Convert.ToDouble(n_filecount);
            }
			// Encrypt is checked after Compress and overwrites the type, so a plan with both flags
			// set becomes type "2", and a plan with only Encrypt set is also archived.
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
                string encysting = regKey.GetValue("EncryptKey") as string;
                // The stored key is transformed by TextEncrypt.MD5Hasher with mode 2 before it is
                // used as the archive password.
                EncryptKey = TextEncrypt.MD5Hasher(encysting, 2);
            }
            regKey.Close();
            return new string[] { s_PlanName, s_PlanSize, s_FreeSpace, s_PlanType };
        }
        
        /// <summary>
        /// Disposes every real-time watcher and empties the list, which stops further change events
        /// from this plan.
        /// </summary>
        public void Dispose()
        {
            if(WatcherList!=null && WatcherList.Count > 0)
            {
                foreach(FileSystemWatcher fWatcher in WatcherList)
                {
                    fWatcher.Dispose();
                }
                WatcherList.Clear();
            }
        }
        /// <summary>
        /// Creates one watcher per source that exists right now; sources missing at this moment are
        /// skipped silently, and a watcher that fails to set up is logged and left out.
        /// </summary>
        public void SetRealtimeBackup()
        {
            foreach(string filename in s_fileList)
            {
                if(Directory.Exists(filename))
                {
                    try
                    {
                        FileSystemWatcher _watcher = new FileSystemWatcher();
                        // Folder sources watch the whole tree, including renames of folders, and
                        // report changes, creations and renames.
                        _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                        _watcher.Path = filename;
                        _watcher.Changed += new FileSystemEventHandler(FolderOnChanged);
                        _watcher.Created += new FileSystemEventHandler(FolderOnCreated);
                        _watcher.Renamed += new RenamedEventHandler(FolderOnRenamed);
                        _watcher.IncludeSubdirectories = true;
                        _watcher.EnableRaisingEvents = true;
                        // The buffer is raised to 16 KB so bursts of events in large trees are
                        // less likely to overflow it and be lost.
                        _watcher.InternalBufferSize = 16384;

                        GC.KeepAlive(_watcher);
                        WatcherList.Add(_watcher);
                    }
                    catch(Exception ex)
                    {
                        AppLog.LogEX("Add folder Watcher Fail", "FileName:" + filename + ", Exception:" + ex.ToString());
                    }
                }
                else if(File.Exists(filename))
                {

                    try
                    {
                        FileSystemWatcher _watcher = new FileSystemWatcher();
                        // Single files are watched through their parent folder, filtered to the
                        // file name. For example "C:\a\b.txt" gives Filter "b.txt" and Path
                        // "C:\a\".
                        _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        _watcher.Changed += new FileSystemEventHandler(FileOnChanged);
                        _watcher.Filter = filename.Substring(filename.LastIndexOf('\\') + 1);
                        _watcher.Path = filename.Substring(0, filename.Length - _watcher.Filter.Length);
                        _watcher.EnableRaisingEvents = true;

                        GC.KeepAlive(_watcher);
                        WatcherList.Add(_watcher);
                    }

                    catch(Exception ex)
                    {
                        AppLog.LogEX("Add File Watcher Fail", "FileName:" + filename + ", Exception:" + ex.ToString());
                    }
                }
            }
        }
        
        /// <summary>
        /// Handles Changed events from folder watchers. A change to a directory re-copies its whole
        /// subtree unless this same watcher handled the previous event. A change to a file copies
        /// just that file.
        /// </summary>
        private void FolderOnChanged(object sender, FileSystemEventArgs e)
        {
            FileSystemWatcher currentWatcher = (FileSystemWatcher)sender;
            if (Directory.Exists(e.FullPath))
            {
                if(currentWatcher == currentHandlingWatcher)
                {
                    return;
                }
                try 
                {
                    RealTimeRecursiveCopy(e.FullPath);
                } 
                catch(Exception ex) 
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            else if (File.Exists(e.FullPath))
            {
                // FolderOnCreated has already copied this file, so the write that follows its
                // creation is ignored once and the marker is cleared.
                if (e.FullPath.Equals(current_created))
                {
                    current_created = string.Empty;
                    return;
                }
                RealTimeFileCopy(e.FullPath);
            }
            // Set after every event, so all directory change events from this watcher are skipped
            // until an event from another watcher is handled.
            currentHandlingWatcher = currentWatcher;
        }

        /// <summary>
        /// Handles Created events: a new folder is copied recursively, a new file singly. The path
        /// is then remembered so the Changed event that normally follows is not copied again.
        /// </summary>
        private void FolderOnCreated(object sender, FileSystemEventArgs e)
        {
            FileSystemWatcher currentWatcher = (FileSystemWatcher)sender;
            if(Directory.Exists(e.FullPath))
            {
                try 
                {
                    RealTimeRecursiveCopy(e.FullPath);
                } 
                catch(Exception ex) 
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            else if (File.Exists(e.FullPath))
            {
                try 
                {
                    RealTimeFileCopy(e.FullPath);
                } 
                catch(Exception ex) 
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            currentHandlingWatcher = currentWatcher;
            current_created = e.FullPath;
            
        }

        /// <summary>
        /// Handles Renamed events by copying the item under its new name; the old name is left in
        /// the backup as it was.
        /// </summary>
        private void FolderOnRenamed(object sender, RenamedEventArgs e)
        {
            FileSystemWatcher currentWatcher = (FileSystemWatcher)sender;

            // A rename whose old path equals the watcher's own root path is ignored.
            if(e.OldFullPath.Equals(currentWatcher.Path))
            {
                return;
            }
            if (Directory.Exists(e.FullPath))
            {
                try 
                {
                    RealTimeRecursiveCopy(e.FullPath);
                } 
                catch(Exception ex) 
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
            else if (File.Exists(e.FullPath))
            {
                RealTimeFileCopy(e.FullPath);
            }
        }

        /// <summary>
        /// Handles changes to single-file sources. Each change is stored as a new timestamped copy
        /// beside the earlier ones, inside the folder of the last completed backup.
        /// </summary>
        private void FileOnChanged(object source, FileSystemEventArgs e)
        {
            if(e.ChangeType == WatcherChangeTypes.Changed)
            {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                string destDir = fileInfo.DirectoryName;
                // This creates the source's own folder if it is missing, not the destination
                // folder; the destination folder is created below.
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                try 
                {
                    RegistryKey regKey = null;
                    regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + s_ID);
                    s_LastBackupTime = regKey.GetValue("LastBackupTime") as string;
                    s_LastSyncTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    // The colon after the drive letter is removed so the source path can sit under
                    // the backup folder. For example "C:\a\b.txt" maps to <dest>\<plan>\<last
                    // backup time>\C\a\b.txt.
                    string _dest = System.IO.Path.Combine(s_PlanDest, s_PlanName, s_LastBackupTime, e.FullPath.Remove(1, 1));
                    // The sync time goes before the last five characters. For example
                    // "report.docx" becomes "report" + time + ".docx", while "a.txt" becomes time
                    // + "a.txt", because the whole name is five characters long.
                    _dest = _dest.Remove(_dest.Length - 5) + s_LastSyncTime + _dest.Substring(_dest.Length - 5);
                    destDir = System.IO.Path.GetDirectoryName(_dest);
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    File.Copy(e.FullPath, _dest, true);
                    // LastSyncTime is written only after the copy succeeds; a failed copy is
                    // logged and leaves the previous value.
                    regKey.SetValue("LastSyncTime", s_LastSyncTime, RegistryValueKind.String);
                } 
                catch(Exception ex) 
                {
                    AppLog.LogCF("Realtime copy failed Item:" + e.FullPath);
                    AppLog.LogCF("Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Called from BackupSuccess when RemoveOld is 1. It deletes this plan's meta data folder
        /// on the destination drive, every run folder except the current one, and the local ini
        /// records of other runs along with their run folders. Each step catches and logs its own
        /// failure, so one failure does not stop the others.
        /// </summary>
        private void DeleteOldBackup()
        {
            // The first two characters give the drive, e.g. "E:", so the meta folder is at the
            // root of the destination drive and not inside the destination path.
            string metaDir = s_PlanDest.Substring(0, 2) + @"\.EliteMeta\Data\" + s_ID;
            if (Directory.Exists(metaDir))
            {
                try 
                {
                    Directory.Delete(metaDir, true);
                } 
                catch (Exception ex) 
                {
                    AppLog.LogEX("Delete Old Backup ini data error, exception:", ex.ToString());
                }
            }
            string _planDestDir = System.IO.Path.Combine(s_PlanDest, s_PlanName);
            string _currentBackupDestDir = System.IO.Path.Combine(_planDestDir, s_BackupTime);
            if (Directory.Exists(_planDestDir)) {
                try 
                {
                    String[] directories = Directory.GetDirectories(_planDestDir, "*", SearchOption.TopDirectoryOnly);
                    foreach(string _destSubdir in directories) {
                        // The comparison is an exact string match, so it depends on GetDirectories
                        // returning paths built the same way as Path.Combine above.
                        if(!_destSubdir.Equals(_currentBackupDestDir)) {
                            Directory.Delete(_destSubdir, true);
                        }
                    }
                } catch (Exception ex) 
                {
                    AppLog.LogEX("Delete Old Backup Data files error, exception:", ex.ToString());
                }
            }
            string _appPlanDataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoVia", s_ID);
            if (Directory.Exists(_appPlanDataDir))
            {
                string _destDir = System.IO.Path.Combine(s_PlanDest, s_PlanName);
                DirectoryInfo _DataDir = new DirectoryInfo(_appPlanDataDir);
                foreach (FileInfo fileInfo in _DataDir.GetFiles("*.ini"))
                {
                    // Each ini file is named after the run time it describes, so any name other
                    // than the current backup time marks an older run.
                    if (!System.IO.Path.GetFileNameWithoutExtension(fileInfo.Name).Equals(s_BackupTime))
                    {
                        string _destSubdir = System.IO.Path.Combine(_destDir, System.IO.Path.GetFileNameWithoutExtension(fileInfo.Name));
                        try
                        {
                            if(Directory.Exists(_destSubdir)) {
                                Directory.Delete(_destSubdir, true);
                            }
                            File.Delete(fileInfo.FullName);
                        }
                        catch (Exception ex)
                        {
                            AppLog.LogEX("Delete Old Backup", ex.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Compares free space on the destination drive with the plan size. GetTotalFreeSpace
        /// returns -1 when the drive is absent or not ready; because -1 is below any non-negative
        /// plan size, that case always reaches the inner branch and is reported as a missing
        /// destination. Equal sizes count as enough.
        /// </summary>
        public DestinationStatus CheckSizeEnough()
        {
            long free_space = GetTotalFreeSpace(s_PlanDest.Substring(0, 3));
            if (free_space < l_PlanSize)
            {
                if(free_space < 0){
                    // -1, while network disk disconnected.
                    return new DestinationStatus(){
                    EnoughSpace = false,
                        DesinationExist = false
                    };
                } else {
                    return new DestinationStatus(){
                        EnoughSpace = false,
                        DesinationExist = true
                    };
                }
            }
            else
            {
                return new DestinationStatus() {
                        EnoughSpace = true,
                        DesinationExist = true
                    };
            }
        }
        /// <summary>
        /// Mirrors a folder tree or a single file into the folder of the last completed backup,
        /// using RealTimeFileCopy for every file. Subfolders are handled before the files of the
        /// current folder, and empty folders are still created.
        /// </summary>
        public void RealTimeRecursiveCopy(string sourcePath)
        {
            if (Directory.Exists(sourcePath))
            {
                if (!Directory.Exists(System.IO.Path.Combine(s_PlanDest, s_PlanName, s_LastBackupTime, sourcePath.Remove(1, 1))))
                {
                    Directory.CreateDirectory(System.IO.Path.Combine(s_PlanDest, s_PlanName, s_LastBackupTime, sourcePath.Remove(1, 1)));
                }
                string[] folder = Directory.GetDirectories(sourcePath);
                foreach (string sourceFolder in folder)
                {
                    // Any subfolder whose path contains "$RECYCLE.BIN" is skipped together with
                    // everything below it.
                    if (!sourceFolder.Contains(@"$RECYCLE.BIN"))
                    {
                        RealTimeRecursiveCopy(sourceFolder);
                    }
                }
                string[] file = Directory.GetFiles(sourcePath);
                foreach (string sourceFile in file)
                {
                    RealTimeFileCopy(sourceFile);
                }
            }
            if (File.Exists(sourcePath))
            {
                RealTimeFileCopy(sourcePath);
            }
            return;
        }
        /// <summary>
        /// Copies one file into the last completed backup, reading LastBackupTime from the registry
        /// on every call so copies follow the newest finished run. Errors are logged with the path
        /// pieces and are not rethrown, so callers continue with the next file.
        /// </summary>
        public void RealTimeFileCopy(string sourcePath, bool IsChangedFile = false)
        {
            // Blocks the calling thread for three seconds before every file, so a recursive copy
            // of 20 files takes at least a minute.
            Thread.Sleep(3000);
            try
            {
                FileInfo fileInfo = new FileInfo(sourcePath);
                RegistryKey regKey = null;
                regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + s_ID);
                s_LastBackupTime = regKey.GetValue("LastBackupTime") as string;
                string _destDir = System.IO.Path.Combine(s_PlanDest, s_PlanName, s_LastBackupTime, fileInfo.DirectoryName.Remove(1, 1));
                
                if (!Directory.Exists(_destDir))
                {
                    Directory.CreateDirectory(_destDir);
                }
                s_LastSyncTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string _updateFileName;
                if (IsChangedFile)
                {
                    // With IsChangedFile the sync time goes before the last four characters. For
                    // example "notes.txt" becomes "notes" + time + ".txt".
                    _updateFileName = fileInfo.Name.Remove(fileInfo.Name.Length - 4) +
                        s_LastSyncTime + fileInfo.Name.Substring(fileInfo.Name.Length - 4);
                }
                else
                {
                    _updateFileName = fileInfo.Name;
                }
                File.Copy(sourcePath, System.IO.Path.Combine(_destDir, _updateFileName), true);
                regKey.SetValue("LastSyncTime", s_LastSyncTime, RegistryValueKind.String);
            }
            catch (Exception e)
            {
                AppLog.LogEX("RealTimeFileCopy Error", "s_PlanDest = " + s_PlanDest + " s_PlanName = " + s_PlanName + " s_LastBackupTime = " + s_LastBackupTime + " sourcePath = " + sourcePath);
                AppLog.LogEX("RealTimeFileCopy Error", e.ToString());
            }
        }
        /// <summary>
        /// Full-backup copy of one source into the current run folder dest\plan\backup
        /// time\&lt;drive letter&gt;\path. It uses the same recursion order and recycle-bin skip as
        /// RealTimeRecursiveCopy, but has no delay, and exceptions reach the caller.
        /// </summary>
        public void recursiveCopy(string sourcePath)
        {
            if (Directory.Exists(sourcePath))
            {
                if (!Directory.Exists(System.IO.Path.Combine(s_PlanDest, s_PlanName, s_BackupTime, sourcePath.Remove(1, 1))))
                {
                    Directory.CreateDirectory(System.IO.Path.Combine(s_PlanDest, s_PlanName, s_BackupTime, sourcePath.Remove(1, 1)));
                }
                string[] folder = Directory.GetDirectories(sourcePath);
                foreach (string sourceFolder in folder)
                {
                    if (!sourceFolder.Contains(@"$RECYCLE.BIN"))
                    {
                        recursiveCopy(sourceFolder);
                    }
                }
                string[] file = Directory.GetFiles(sourcePath);
                foreach (string sourceFile in file)
                {
                    FileCopy(sourceFile);
                }
            }
            if (File.Exists(sourcePath))
            {
                FileCopy(sourcePath);
            }
            return;
        }

        /// <summary>
        /// Copies one file into the current run and updates the counters that the progress timer
        /// reads. The file name is published before the copy, so the UI shows the file that is in
        /// progress.
        /// </summary>
        public void FileCopy(string sourcePath)
        {
            FileInfo fileInfo = new FileInfo(sourcePath);
            string _destDir = System.IO.Path.Combine(s_PlanDest, s_PlanName, s_BackupTime, fileInfo.DirectoryName.Remove(1, 1));
            if (!Directory.Exists(_destDir))
            {
                Directory.CreateDirectory(_destDir);
            }
            s_CurrentFileName = sourcePath;
            File.Copy(sourcePath, System.IO.Path.Combine(_destDir, fileInfo.Name), true);
            l_currentSize += new System.IO.FileInfo(sourcePath).Length;
            d_CurrentFileCount ++;
        }
        
        // driveName Format : "X:\"
        private long GetTotalFreeSpace(string driveName)
        {
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace;
                }
            }
            return -1;
        }
        /// <summary>
        /// Attaching a window switches the job to interactive mode. Start checks bkUI to pick the
        /// progress handler, so this must be called before Start.
        /// </summary>
        public void SetUIWindow(BackupNow bk)
        {
            bkUI = bk;
            IsBackgroundExecute = false;
        }

        public void SetTaskWindow(ScheduleTaskWindow tk)
        {
            taskUI = tk;
            IsBackgroundExecute = false;
        }

        /// <summary>
        /// Worker body for plain copies. It copies every source in order, then records success,
        /// stops the progress timer and tells whichever window is attached. The first failing
        /// source ends the whole run, and copy_current names it in the log.
        /// </summary>
        public void CopyThreadFunction()
        {
            string copy_current = string.Empty;
            try
            {
                foreach (string fileName in s_fileList)
                {
                    copy_current = fileName;
                    recursiveCopy(fileName);
                }
                BackupSuccess();
                CopyTimer.Stop();
                if(bkUI != null) {
                    bkUI.PlanFinish();
                } else
                {
                    taskUI.PlanFinish();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch(Exception e)
            {                
                BackupFailed(false);
                AppLog.LogCF("Failed Item:" + copy_current);
                AppLog.LogCF("Exception:" + e.ToString());
            }
        }

        /// <summary>
        /// Records a finished run. It sets Result and both timestamps in the registry, optionally
        /// prunes old runs, writes the local ini, offers to update the stored counts when they
        /// differ, and writes the meta records on the destination drive. Pruning runs before the
        /// current run's records are written, so those records are never pruned.
        /// </summary>
        public void BackupSuccess()
        {
            RegistryKey regKey = null;
            regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + s_ID);
            regKey.SetValue("Result", 1);
            regKey.SetValue("LastBackupTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            regKey.SetValue("LastSyncTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            // RemoveOld must be a DWORD; if it is missing, the unboxing throws and the run is
            // handled as a failure by the worker.
            if ((int)regKey.GetValue("RemoveOld") == 1)
            {
                DeleteOldBackup();
            }

            string backupInfoDir = System.IO.Path.Combine(AppTempPath, s_ID);
            if (!Directory.Exists(backupInfoDir))
            {
                Directory.CreateDirectory(backupInfoDir);
            }
            string section = "Backup Information";
            RWIni backupInfoIni = new RWIni(System.IO.Path.Combine(backupInfoDir, s_BackupTime) + ".ini");
            backupInfoIni.WriteValue(section, "ID", s_ID); 
            backupInfoIni.WriteValue(section, "Time", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            backupInfoIni.WriteValue(section, "FileCount", d_PlanFileCount.ToString());
            backupInfoIni.WriteValue(section, "FileSize", l_PlanSize.ToString());
            backupInfoIni.WriteValue(section, "Destination", s_PlanDest);
            backupInfoIni.WriteValue(section, "Compress", s_Compress);
            backupInfoIni.WriteValue(section, "Encrypt", s_Encrypt);
            backupInfoIni.WriteValue(section, "Module", TextEncrypt.MD5Hasher(s_Encryptkey, 3));
            backupInfoIni.WriteValue(section, "PlanName", s_PlanName);

            AppLog.LogPN(s_PlanName, Application.Current.FindResource("MSG_BackupCompleted").ToString());

            // Counts collected during this run are compared with the stored plan counts. For
            // example, with a plan of 100 files and 102 copied, the user is asked whether to store
            // 102 from now on.
            if (d_CurrentFileCount != d_PlanFileCount || l_currentSize != l_PlanSize)
            {
                MessageBoxResult result = MessageBox.Show(
                    (string)Application.Current.FindResource("MSG_TaskInfoChange"), "GarnoVia", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    regKey.SetValue("FileCount", d_CurrentFileCount, RegistryValueKind.DWord);
                    regKey.SetValue("FileSize", l_currentSize, RegistryValueKind.QWord);
                    backupInfoIni.WriteValue(section, "FileCount", d_CurrentFileCount.ToString());
                    backupInfoIni.WriteValue(section, "FileSize", l_currentSize.ToString());
                }
            }

            // Meta data lives at the root of the destination drive, e.g. "E:\.EliteMeta", and is
            // marked hidden every time it is found without that attribute.
            string metaDir = s_PlanDest.Substring(0, 2) + @"\.EliteMeta";
            if(!Directory.Exists(metaDir))
            {
                Directory.CreateDirectory(metaDir);        
            }
            DirectoryInfo di = new DirectoryInfo(metaDir);
            if((di.Attributes & System.IO.FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                di.Attributes |= FileAttributes.Hidden;
            }
            string infoDir = System.IO.Path.Combine(metaDir, "Info");
            string dataDir = System.IO.Path.Combine(metaDir, "Data", s_ID);
            if(!Directory.Exists(infoDir))
            {
                Directory.CreateDirectory(infoDir);
            }
            if(!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            infoDir = infoDir + @"\" + s_ID + @".ini";
            dataDir = dataDir + @"\" + s_BackupTime + @".ini";
            // File.Copy without overwrite throws if a record for this backup time already exists
            // in the meta Data folder.
            File.Copy(backupInfoIni.path, dataDir);
            RWIni dataIni = new RWIni(infoDir);
            string section2 = "Task Info";
            dataIni.WriteValue(section2, "ID", s_ID);
            // The Info record takes the counts from the fields read at setup, so an update
            // accepted in the prompt above is not reflected here.
            dataIni.WriteValue(section2, "FileCount", d_PlanFileCount.ToString());
            dataIni.WriteValue(section2, "FileSize", l_PlanSize.ToString());
            dataIni.WriteValue(section2, "FolderCount", regKey.GetValue("FolderCount").ToString());
            dataIni.WriteValue(section2, "Destination", s_PlanDest);
            dataIni.WriteValue(section2, "Compress", regKey.GetValue("Compress").ToString());
            dataIni.WriteValue(section2, "Encrypt", regKey.GetValue("Encrypt").ToString());
            dataIni.WriteValue(section2, "Module", TextEncrypt.MD5Hasher(s_Encryptkey, 3));
            dataIni.WriteValue(section2, "Name", s_PlanName);
            dataIni.WriteValue(section2, "Description", regKey.GetValue("Description").ToString());
            dataIni.WriteValue(section2, "ScheduleType", regKey.GetValue("ScheduleType").ToString());
            dataIni.WriteValue(section2, "ScheduleTime", regKey.GetValue("ScheduleTime").ToString());
            dataIni.WriteValue(section2, "ScheduleDayOfMonth", regKey.GetValue("ScheduleDayOfMonth").ToString());
            dataIni.WriteValue(section2, "ScheduleDayOfWeek", regKey.GetValue("ScheduleDayOfWeek").ToString());
            dataIni.WriteValue(section2, "LastBackupTime", JobTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            dataIni.WriteValue(section2, "Result", "1");
        }
        public void WriteToDestDisk()
        {

        }

        /// <summary>
        /// Starts the job on a new thread chosen by plan type. Only plain copies get the 500 ms
        /// progress timer, and its handler depends on whether a BackupNow window was attached. A
        /// plan type other than "0", "1" or "2" starts nothing.
        /// </summary>
        public void Start()
        {
            s_BackupTime = JobTime.ToString("yyyy-MM-dd_HH-mm-ss");
			if (s_PlanType.Equals("0"))
			{
                CopyTimer = new System.Timers.Timer();
                CopyTimer.Interval = 500;
                if(bkUI != null) {
                    CopyTimer.Elapsed += _CopyTimer_Elapsed;
                }
                else
                {
                    CopyTimer.Elapsed += _TaskCopyTimer_Elapsed;
                }
                CopyTimer.Start();
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(CopyThreadFunction));
                current_thread = thread;
                thread.Start();
			}
			else if (s_PlanType.Equals("1"))
			{
				Thread thread = new Thread(delegate() { CompressThreadFunction(false); }); //Compress only
                current_thread = thread;
                thread.Start();
			}
			else if (s_PlanType.Equals("2"))
			{
				Thread thread = new Thread(delegate() { CompressThreadFunction(true); }); //Compress and Encrypt
                current_thread = thread;
                thread.Start();
			}
        }

        /// <summary>
        /// Worker body for archive plans. It gathers every source file into a map from archive
        /// entry name to source path, then writes one zip archive in the run folder. The archive is
        /// named backup.enc when a password is applied and backup.zip otherwise.
        /// </summary>
        public void CompressThreadFunction(bool IsEncrypt = false)
        {
            string copy_current = string.Empty;
            try
            {
                // The 7z.dll native library must sit next to the application's executable.
                string currentPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "7z.dll");
                SevenZipCompressor.SetLibraryPath(currentPath);
                Dictionary<string, string> d = new Dictionary<string, string>();

                foreach (string fileName in s_fileList)
                {
                    copy_current = fileName;
                    recursiveAddToDic(fileName, d);
                }

                string destDir = System.IO.Path.Combine(s_PlanDest, s_PlanName, s_BackupTime);
                string destFile;
                if (IsEncrypt)
                {
                    destFile = System.IO.Path.Combine(destDir, "backup.enc");
                }
                else {
                    destFile = System.IO.Path.Combine(destDir, "backup.zip");
                }

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                FileStream fs = new FileStream(destFile, FileMode.Create);
                SevenZipCompressor compressor = new SevenZipCompressor();
                // The archive is zip format with PPMd compression; entry paths come from the map
                // keys, not from the source folders.
                compressor.CompressionMethod = CompressionMethod.Ppmd;
                compressor.CompressionLevel = CompressionLevel.Normal;
                compressor.CompressionMode = CompressionMode.Create;
                compressor.DirectoryStructure = true;
                compressor.PreserveDirectoryRoot = false;
                compressor.ArchiveFormat = OutArchiveFormat.Zip;
                // AES-256 rather than the legacy zip cipher; extraction reads either.
                compressor.ZipEncryptionMethod = ZipEncryptionMethod.Aes256;
                // Interactive runs show each file as it starts; task runs receive overall
                // percentage events instead.
                if(bkUI != null) {
                    compressor.FileCompressionStarted += UpdateCompressFile;
                } 
                else
                {
                    compressor.Compressing += UpdateProgress;
                }
                if (IsEncrypt)
                {
                    compressor.CompressFileDictionary(d, fs, EncryptKey);
                }
                else {
                    
                    compressor.CompressFileDictionary(d, fs);
                }
                fs.Dispose();
                BackupSuccess();
                if (bkUI != null) {
                    bkUI.PlanFinish();
                } else
                {
                    taskUI.PlanFinish();
                }
            }
            catch(ThreadAbortException)
            {
            }
            catch(Exception e)
            {
                BackupFailed(false);
                AppLog.LogCF("Failed Item:" + copy_current);
                AppLog.LogCF("Exception:" + e.ToString());
            }
        }

        #region UpdateUI
        private void UpdateCompressFile(object sender, FileNameEventArgs e)
        {
            bkUI.UpdateUI(e.FileName, e.PercentDone);
        }

        private void UpdateCompressPercent(object sender, FileNameEventArgs e)
        {
            taskUI.UpdateUI(e.PercentDone);
        }
        #endregion
        private void UpdateProgress(object sender, ProgressEventArgs e)
        {
            taskUI.UpdateUI(e.PercentDone);
        }
        /// <summary>
        /// Adds every file under a folder, at any depth, or a single file, to the archive map.
        /// Unlike recursiveCopy it neither skips recycle-bin folders nor records empty folders.
        /// </summary>
        public void recursiveAddToDic(string sourcePath, Dictionary<string, string> FDIC)
        {
            if (Directory.Exists(sourcePath))
            {
                string[] fullList = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
                foreach (string sourceFile in fullList)
                {
                    FileAddToDic(sourceFile, FDIC);
                }
            }
            if (File.Exists(sourcePath))
            {
                FileAddToDic(sourcePath, FDIC);
            }
            return;
        }
        /// <summary>
        /// Registers one file for the archive and counts it toward the run totals.
        /// </summary>
        public void FileAddToDic(string sourcePath, Dictionary<string, string> FDIC)
        {
            FileInfo fileInfo = new FileInfo(sourcePath);
            // The entry name is the source path without the drive colon, e.g. "C:\a\b.txt" becomes
            // "C\a\b.txt". Overlapping sources, such as a folder and a file inside it, produce the
            // same key twice, and Add then throws and fails the run.
            string name = System.IO.Path.Combine(new string[] { sourcePath.Remove(1, 1) });
            FDIC.Add(name, sourcePath);
            d_CurrentFileCount++;
            l_currentSize += fileInfo.Length;
        }
        /// <summary>
        /// Suspends the worker thread wherever it is; the progress timer keeps firing and shows
        /// unchanged numbers.
        /// </summary>
        public void Pause()
        {
            if (current_thread != null && current_thread.IsAlive)
            {
                current_thread.Suspend();
            }
        }

        public void Resume()
        {
            if (current_thread != null && current_thread.IsAlive)
            {
                current_thread.Resume();
            }
        }

        /// <summary>
        /// Stops the progress timer and aborts the worker. Thread.Abort on a suspended thread
        /// throws ThreadStateException, so a paused job is resumed first; any exception here is
        /// ignored.
        /// </summary>
        public void Cancel()
        {
            if(CopyTimer != null)
            {
                CopyTimer.Stop();
            }
            if (current_thread != null && current_thread.IsAlive)
            {
                try
                {
                    if ((current_thread.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.SuspendRequested)) != 0)
                    {
                        current_thread.Resume();
                    }
                    current_thread.Abort();
                }
                catch
                {
                    //do nothing
                }
            }
        }

        /// <summary>
        /// Stops only the progress timer; the worker thread keeps running.
        /// </summary>
        public void Exit()
        {
            if(CopyTimer != null)
            {
                CopyTimer.Stop();
            }
        }
        #region UpdateUI
        /// <summary>
        /// Runs on a timer thread every 500 ms. The percentage is copied/planned × 100, e.g. 25 of
        /// 200 files gives 12.5; with a plan count of 0 the double division gives infinity or NaN
        /// rather than throwing.
        /// </summary>
        private void _CopyTimer_Elapsed(object sender, EventArgs e) {
            try
            {
                bkUI.UpdateUI(s_CurrentFileName, ((d_CurrentFileCount / d_PlanFileCount) * 100));
            }
            catch(Exception ex)
            {
                AppLog.LogEX("Update BackupNow Progress Error", ex.ToString());
            }
        }
        private void _TaskCopyTimer_Elapsed(object sender, EventArgs e) {
            try
            {
                taskUI.UpdateUI(((d_CurrentFileCount / d_PlanFileCount) * 100));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Update TaskBackup Progress Error", ex.ToString());
            }
        }
        /// <summary>
        /// Marks the plan failed with Result 2. CallByUI false means the worker hit an error: the
        /// failure is logged and shown, and the partial run folder is removed, after a prompt in
        /// BackupNow mode or directly in task mode. CallByUI true only logs a user abort before the
        /// common steps below.
        /// </summary>
        public void BackupFailed(bool CallByUI=true)
        {
            if(CopyTimer != null){
                CopyTimer.Stop();
            }
            RegistryKey regKey = null;
            regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + s_ID);
			regKey.SetValue("Result", 2);
            if(!CallByUI) {
                AppLog.LogPN(s_PlanName, Application.Current.FindResource("MSG_ThereAreSomeErrorsBackupDidNotCompleted").ToString());
                
                if(taskUI == null)
                {
                    bkUI.FailedUIHandle();
                    MessageBoxResult result = MessageBox.Show(
                       (string)Application.Current.FindResource("BackupFailRemove"), "GarnoVia", MessageBoxButton.YesNo, MessageBoxImage.Error);

                    if (result == MessageBoxResult.Yes)
                    {
                        Thread thread = new Thread(DeleteFailTemp);
                        thread.Start();
                    }
                } else
                {
                    taskUI.FailedUIHandle();
                    Thread thread = new Thread(DeleteFailTemp);
                    thread.Start();
                }
            }
            else {
                AppLog.LogPN(s_PlanName, Application.Current.FindResource("MSG_UserAbortedBackupDidNotCompleted").ToString());
            }
            // With a task window, the partial folder is also removed here, so a user abort in task
            // mode deletes it as well.
            if(taskUI != null) {
                Thread thread = new Thread(DeleteFailTemp);
                thread.Start();
            }
            // The worker is aborted last, after the registry and UI have been updated.
            if (current_thread != null && current_thread.IsAlive)
            {
                try
                {
                    current_thread.Abort();
                }
                catch
                {
                    //do nothing
                }
            }
        }
        /// <summary>
        /// Deletes the current run folder and everything in it; a missing folder or a locked file
        /// is logged instead of being thrown.
        /// </summary>
        public void DeleteFailTemp() {
            try
            {
                Directory.Delete(System.IO.Path.Combine(s_PlanDest, s_PlanName,  s_BackupTime), true);
            }
            catch (Exception e)
            {
                AppLog.LogEX("Delete Fail Temp file Error", e.ToString());
            }
        }
        #endregion
    }
}
