using System;
using System.IO;
using System.Linq;
using System.Threading;
using SharpSevenZip;

namespace Win_Elite_App.Pages.Restore
{
    /// <summary>
    /// What to do with a file that already stands where a backed-up file is restored to.
    /// </summary>
    public enum Overwrite { KeepNew, OverWrite, Skip }

    /// <summary>
    /// Restores the last backup of a plan as BackupProcess wrote it: type 0 is the mirror
    /// SourceDir\PlanName\&lt;drive letter&gt;\&lt;path&gt;, types 1 and 2 are the archive
    /// SourceDir\PlanName\backup.zip or backup.enc with entries &lt;drive letter&gt;\&lt;path&gt;.
    /// The default path puts each file back where it was (the colon after the drive letter
    /// returned); another path keeps the &lt;drive letter&gt;\&lt;path&gt; tree under it. Runs on its own
    /// thread and reports through the callbacks it is given, so it holds no UI type.
    /// </summary>
    public class RestoreProcess
    {
        private string s_SourceDir = string.Empty;
        private string s_PlanName = string.Empty;
        private int i_RsType;
        private bool b_DefaultPath = true;
        private string s_Dest = string.Empty;
        private Overwrite o_Overwrite = Overwrite.KeepNew;
        private string s_PW = string.Empty;
        private Action<string, double, int, int, int, int> updateUI;
        private Action<int, int, int, int> planFinish;
        private Action<Exception> failed;

        private Thread current_thread;
        private System.Timers.Timer ProgressTimer;
        private ManualResetEvent _event = new ManualResetEvent(true);
        private volatile bool b_Canceled;
        private string s_CurrentFileName = string.Empty;
        private int i_TotalCount, i_CurrentCount, i_FailCount, i_SkipedCount, i_UpdatedCount;

        /// <summary>
        /// A missing backup ends the run with FailedUIHandle(FileNotFoundException).
        /// PW is the plan's stored key (the ini's Module); the archive password is derived from it
        /// as BackupProcess does.
        /// </summary>
        public void SetupPlanContents(string SourceDir, string PlanName, int RsType, bool DefaultPath, string Dest, Overwrite overwrite, string PW,
            Action<string, double, int, int, int, int> UpdateUI, Action<int, int, int, int> PlanFinish, Action<Exception> FailedUIHandle)
        {
            s_SourceDir = SourceDir;
            s_PlanName = PlanName;
            i_RsType = RsType;
            b_DefaultPath = DefaultPath;
            s_Dest = Dest;
            o_Overwrite = overwrite;
            s_PW = PW;
            updateUI = UpdateUI;
            planFinish = PlanFinish;
            failed = FailedUIHandle;
        }

        public void Start()
        {
            ProgressTimer = new System.Timers.Timer(500);
            ProgressTimer.Elapsed += (s, e) => updateUI(s_CurrentFileName, i_TotalCount == 0 ? 0d : (i_CurrentCount + i_FailCount) * 100d / i_TotalCount,
                i_CurrentCount, i_FailCount, i_SkipedCount, i_UpdatedCount);
            ProgressTimer.Start();
            current_thread = new Thread(RestoreThreadFunction);
            current_thread.Start();
        }

        public void Pause()
        {
            _event.Reset();
        }

        public void Resume()
        {
            _event.Set();
        }

        /// <summary>
        /// Stops the run before its next file; files already restored stay.
        /// </summary>
        public void RestoreCanceled()
        {
            b_Canceled = true;
            _event.Set();
            Exit();
        }

        public void Exit()
        {
            if (ProgressTimer != null)
                ProgressTimer.Stop();
        }

        private void RestoreThreadFunction()
        {
            string planFolder = Path.Combine(s_SourceDir, s_PlanName);
            string archive = Path.Combine(planFolder, i_RsType == 2 ? "backup.enc" : "backup.zip");
            try
            {
                if (i_RsType == 0 ? !Directory.Exists(planFolder) : !File.Exists(archive))
                {
                    throw new FileNotFoundException("Backup not found", i_RsType == 0 ? planFolder : archive);
                }
                if (i_RsType == 0)
                    RestoreCopy(planFolder);
                else
                    RestoreArchive(archive);
                Exit();
                if (!b_Canceled)
                    planFinish(i_CurrentCount, i_FailCount, i_SkipedCount, i_UpdatedCount);
            }
            catch (Exception e)
            {
                Exit();
                AppLog.LogEX("Restore Error", e.ToString());
                failed(e);
            }
        }

        private void RestoreCopy(string planFolder)
        {
            string[] files = Directory.GetFiles(planFolder, "*", SearchOption.AllDirectories);
            i_TotalCount = files.Length;
            foreach (string file in files)
            {
                _event.WaitOne();
                if (b_Canceled)
                    return;
                string source = file;
                RestoreFile(file.Substring(planFolder.Length).TrimStart(Path.DirectorySeparatorChar), File.GetLastWriteTime(file),
                    target => File.Copy(source, target, true));
            }
        }

        private void RestoreArchive(string archive)
        {
            string password = i_RsType == 2 ? TextEncrypt.MD5Hasher(s_PW, 2) : string.Empty;
            using (SharpSevenZipExtractor extractor = new SharpSevenZipExtractor(archive, password, InArchiveFormat.Zip))
            {
                ArchiveFileInfo[] entries = extractor.ArchiveFileData.Where(entry => !entry.IsDirectory).ToArray();
                i_TotalCount = entries.Length;
                foreach (ArchiveFileInfo entry in entries)
                {
                    _event.WaitOne();
                    if (b_Canceled)
                        return;
                    RestoreFile(entry.FileName, entry.LastWriteTime, target =>
                    {
                        using (FileStream stream = new FileStream(target, FileMode.Create))
                        {
                            extractor.ExtractFile(entry.Index, stream);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// entryName is &lt;drive letter&gt;\&lt;path&gt;. A file that already exists is kept under Skip, and
        /// under KeepNew unless the backed-up copy is newer.
        /// </summary>
        private void RestoreFile(string entryName, DateTime backupTime, Action<string> write)
        {
            string target = b_DefaultPath ? entryName.Insert(1, ":") : Path.Combine(s_Dest, entryName);
            s_CurrentFileName = target;
            try
            {
                bool exists = File.Exists(target);
                if (exists && (o_Overwrite == Overwrite.Skip || (o_Overwrite == Overwrite.KeepNew && File.GetLastWriteTime(target) >= backupTime)))
                {
                    i_SkipedCount++;
                    i_CurrentCount++;
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                write(target);
                if (exists)
                    i_UpdatedCount++;
                i_CurrentCount++;
            }
            catch (Exception e)
            {
                i_FailCount++;
                AppLog.LogEM(s_PlanName, target + ": " + e.Message);
            }
        }
    }
}
