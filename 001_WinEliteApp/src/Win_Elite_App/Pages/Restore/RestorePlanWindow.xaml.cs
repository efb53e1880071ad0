/*
 * Shows the details of one backup copy stored under a drive's .EliteMeta\Data folder and runs its
 * restore. The constructor reads the copy's ini and fills the detail text blocks. It then sets the
 * restore type and starts a RestoreProcess and an elapsed-time timer right away. Clicking another
 * copy in the list reloads the same fields. The first page's Next button checks the choice and the
 * password, cancels any unfinished restore and starts a new one. UpdateUI, PlanFinish and
 * FailedUIHandle are handed to the RestoreProcess as callbacks, and each one moves its work onto
 * the UI thread with Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using AppResources = Win_Elite_App.Resources.Resources;

namespace Win_Elite_App.Pages.Restore
{
    public partial class RestorePlanWindow : UserControl
    {
        public bool b_PlanNameClicked;
        /// <summary>
        /// Total file count of the selected copy, parsed from the ini and used as the denominator
        /// of the progress text. It is left at 0 if the value doesn't parse.
        /// </summary>
        public int i_fileCount;
        public int i_folderCount;
        public long l_filesize;
        public Thread previous_thread;
        public RestoreProcess rs_process;
        /// <summary>
        /// Restore type read from the ini: 0 plain, 1 compressed, 2 encrypted. It decides whether
        /// the password panel shows and which progress format UpdateUI uses.
        /// </summary>
        public int i_RsType;
        private DispatcherTimer timer;
        private Stopwatch stopWatch;
        private string TimeElapsed;
        /// <summary>
        /// Set by PlanFinish or FailedUIHandle; FirstNext_Click cancels the current process only
        /// while this is still false.
        /// </summary>
        public bool IsRestoreFinished;

        public string SourceFilestring = string.Empty;
        public List<string> PlanNames = new List<string>();
        /// <summary>
        /// Optical drive names from WMI, filled on a background thread started in the constructor,
        /// so the list can be empty or partial just after construction.
        /// </summary>
        private List<string> lstr_CDROM = new List<string>();
        public string s_ID = "";
        public string s_SourceDir = string.Empty;
        public string s_PlanName = string.Empty;
        public string s_folderName = string.Empty;
        /// <summary>
        /// Holds the stored check value for the plan until FirstNext_Click accepts a password, and
        /// the derived key passed to the restore after that.
        /// </summary>
        public string s_PW = string.Empty;
        public string s_currentDrive = string.Empty;

        public RestorePlanWindow(string PlanID, string DriveLetter, string strLastDoTime)
        {
            InitializeComponent();
            s_ID = PlanID;
            s_currentDrive = DriveLetter;
            IsRestoreFinished = false;

            // The WMI query runs off the UI thread so loading can go on; nothing waits for it to
            // finish.
            Thread cdromThread = new Thread(() =>
            {
                Get_WMI_Info("SELECT * FROM Win32_CDROMDrive", "Drive", ref lstr_CDROM);
            });
            cdromThread.Start();

            // The copy's ini lives at drive\.EliteMeta\Data\plan id\time.ini, e.g. drive E:\, plan
            // 7 and time run1 give E:\.EliteMeta\Data\7\run1.ini.
            string iniPath = Path.Combine(s_currentDrive, ".EliteMeta", "Data", s_ID, strLastDoTime) + ".ini";
            if (!File.Exists(iniPath))
            {
                MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_info.png", AppResources.MSG_SourcePathNotFound);
                // Returning here leaves every field at its default and starts no restore and no
                // timer.
                return;
            }

            RWIni ini = new RWIni(iniPath);
            FileCountTB.Text = ini.ReadValue("Backup Information", "FileCount");
            long fileSize = 0L;
            int restoreType = 0;
            // A missing or non-numeric size leaves fileSize at 0.
            long.TryParse(ini.ReadValue("Backup Information", "FileSize"), out fileSize);
            FileSizeTB.Text = SizeConverter.GetBytesReadable(fileSize);
            if (ini.ReadValue("Backup Information", "Compress").Equals("1"))
            {
                CompressTB.Text = AppResources.LYes;
                restoreType = 1;
            }
            else
            {
                CompressTB.Text = AppResources.LNo;
            }
            // Checked after the compress flag, so a copy that is both compressed and encrypted
            // ends up as type 2.
            if (ini.ReadValue("Backup Information", "Encrypt").Equals("1"))
            {
                EncryptTB.Text = AppResources.LYes;
                restoreType = 2;
            }
            else
            {
                EncryptTB.Text = AppResources.LNo;
            }
            // The ini stores the path on the drive used at backup time. Its first three characters
            // are replaced by the drive the copy sits on now, e.g. D:\Backups with E:\ gives
            // E:\Backups.
            DestinationTB.Text = s_currentDrive + ini.ReadValue("Backup Information", "Destination").Remove(0, 3);
            // The ini keeps only a check value. The key is the plan's own, whose password the
            // restore page has checked before opening this window.
            s_PW = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\BackupPlan\\" + s_ID)?.GetValue("EncryptKey") as string;
            int.TryParse(ini.ReadValue("Backup Information", "FileCount"), out i_fileCount);
            s_SourceDir = ini.ReadValue("Backup Information", "Destination");
            s_PlanName = ini.ReadValue("Backup Information", "PlanName");
            s_folderName = strLastDoTime;
            i_RsType = restoreType;

            // Password entry shows only for encrypted copies and the duplicate options only for
            // plain ones; Hidden keeps the options' space in the layout.
            PWPanel.Visibility = restoreType == 2 ? Visibility.Visible : Visibility.Collapsed;
            DuplicateStackPN.Visibility = restoreType == 0 ? Visibility.Visible : Visibility.Hidden;

            FirstGrid.Visibility = Visibility.Collapsed;
            SecondGrid.Visibility = Visibility.Visible;
            // The restore starts at once with whatever overwrite and destination settings the
            // controls hold at load time.
            SetAndStartRestoreProcess();
            if (DefaultPathBtn.IsChecked.GetValueOrDefault())
            {
                ShowDestTB.Text = AppResources.LDefaultPath;
            }
            else
            {
                ShowDestTB.Text = DestTB.Text;
            }
            PlanNameTB.Text = s_PlanName;
            StartTimer();
        }

        public void StartTimer()
        {
            // A new timer and stopwatch are made on each call. FirstNext_Click stops the previous
            // timer before calling again, otherwise both would keep ticking.
            timer = new DispatcherTimer();
            timer.Tick += dispatcherTimerTick_;
            // A 1 ms interval asks for ticks as often as the dispatcher loop and system timer
            // allow.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            stopWatch = new Stopwatch();
            stopWatch.Start();
            timer.Start();
        }

        private void dispatcherTimerTick_(object sender, EventArgs e)
        {
            // Elapsed time is read from the stopwatch rather than counted from ticks, so late or
            // skipped ticks don't skew it.
            TimeElapsed = TimeCalculate.ConvertToTimeSpan(stopWatch.Elapsed.TotalSeconds);
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TimeElapsedTB.Text = TimeElapsed;
                }));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Restore Update Elapsed time Error", ex.ToString());
            }
        }

        private void FirstNext_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: a copy is selected, a path is given when Other path is chosen,
            // then the password for encrypted copies. The first failure shows a message and stops.
            if ((RestoreItem)RestoreItemListView.SelectedItem == null)
            {
                MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_fail.png", AppResources.MSG_PleaseSelectABackupCopy);
                return;
            }
            if (OtherPathBtn.IsChecked.GetValueOrDefault() && string.IsNullOrEmpty(DestTB.Text))
            {
                MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_fail.png", AppResources.MSG_PleaseChooseAnotherOne);
                return;
            }
            if (i_RsType == 2)
            {
                if (string.IsNullOrEmpty(PWBox.Password))
                {
                    MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_fail.png", AppResources.MSG_PasswordCannotBeBlank);
                    return;
                }
                // Module holds a hash of the archive password (older backups hold the key itself);
                // the key is made again from the password.
                string key = TextEncrypt.MD5Hasher(PWBox.Password, 1);
                if (!TextEncrypt.MD5Hasher(key, 3).Equals(s_PW) && !key.Equals(s_PW))
                {
                    MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_fail.png", AppResources.MSG_PasswordDoesNotMatch);
                    return;
                }
                // From here s_PW holds the derived key, which SetAndStartRestoreProcess passes on
                // to the restore.
                s_PW = key;
            }
            // A restore still running from before is stopped, so only one writes at a time.
            if (rs_process != null && !IsRestoreFinished)
                rs_process.RestoreCanceled();
            // The old timer is stopped before StartTimer replaces it, so only one timer updates
            // the elapsed text.
            if (timer != null)
                timer.Stop();

            FirstGrid.Visibility = Visibility.Collapsed;
            SecondGrid.Visibility = Visibility.Visible;
            SetAndStartRestoreProcess();
            if (DefaultPathBtn.IsChecked.GetValueOrDefault())
            {
                ShowDestTB.Text = AppResources.LDefaultPath;
            }
            else
            {
                ShowDestTB.Text = DestTB.Text;
            }
            PlanNameTB.Text = s_PlanName;
            StartTimer();
        }

        private void FirstCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SecondBack_Click(object sender, RoutedEventArgs e)
        {
            FirstGrid.Visibility = Visibility.Visible;
            SecondGrid.Visibility = Visibility.Collapsed;
        }

        private void SetAndStartRestoreProcess()
        {
            rs_process = new RestoreProcess();
            // KeepNew is the default when neither Overwrite nor Skip is checked.
            Overwrite overwrite = Overwrite.KeepNew;
            if (OverwriteBtn.IsChecked.GetValueOrDefault())
            {
                overwrite = Overwrite.OverWrite;
            }
            else if (SkipBtn.IsChecked.GetValueOrDefault())
            {
                overwrite = Overwrite.Skip;
            }
            // Rewrites the stored path in place, swapping its first three characters for the
            // current drive.
            s_SourceDir = s_currentDrive + s_SourceDir.Remove(0, 3);
            // The fourth argument is true unless Other path is chosen; DestTB.Text is passed
            // either way. The last three arguments are the progress, finish and failure callbacks
            // defined below.
            rs_process.SetupPlanContents(s_SourceDir, s_PlanName, i_RsType, !OtherPathBtn.IsChecked.GetValueOrDefault(), DestTB.Text, overwrite, s_PW,
                UpdateUI, PlanFinish, FailedUIHandle);
            rs_process.Start();
        }

        private void FileItemSelected(object sender, MouseButtonEventArgs e)
        {
            // Only the clicked copy's details and restore settings are loaded here; no restore
            // starts until FirstNext_Click runs.
            RestoreItem item = (RestoreItem)(sender as ListViewItem).DataContext;
            RWIni ini = new RWIni(Path.Combine(s_currentDrive, ".EliteMeta", "Data", s_ID, item.str_FileName) + ".ini");
            FileCountTB.Text = ini.ReadValue("Backup Information", "FileCount");
            long fileSize = 0L;
            int restoreType = 0;
            long.TryParse(ini.ReadValue("Backup Information", "FileSize"), out fileSize);
            FileSizeTB.Text = SizeConverter.GetBytesReadable(fileSize);
            if (ini.ReadValue("Backup Information", "Compress").Equals("1"))
            {
                CompressTB.Text = AppResources.LYes;
                restoreType = 1;
            }
            else
            {
                CompressTB.Text = AppResources.LNo;
            }
            if (ini.ReadValue("Backup Information", "Encrypt").Equals("1"))
            {
                EncryptTB.Text = AppResources.LYes;
                restoreType = 2;
            }
            else
            {
                EncryptTB.Text = AppResources.LNo;
            }
            DestinationTB.Text = s_currentDrive + ini.ReadValue("Backup Information", "Destination").Remove(0, 3);
            // Here the check value comes from the copy's own ini under the key Module, and
            // FirstNext_Click compares it with the typed password.
            s_PW = ini.ReadValue("Backup Information", "Module");
            int.TryParse(ini.ReadValue("Backup Information", "FileCount"), out i_fileCount);
            s_SourceDir = ini.ReadValue("Backup Information", "Destination");
            s_PlanName = ini.ReadValue("Backup Information", "PlanName");
            s_folderName = item.str_FileName;
            i_RsType = restoreType;

            PWPanel.Visibility = restoreType == 2 ? Visibility.Visible : Visibility.Collapsed;
            DuplicateStackPN.Visibility = restoreType == 0 ? Visibility.Visible : Visibility.Hidden;
        }

        public void UpdateUI(string filename, double percent, int CurrentFileCount, int FailCount, int SkipedCount, int UpdatedCount)
        {
            // Invoke blocks the calling thread until the UI has been updated, so progress reports
            // appear in the order they were sent.
            Dispatcher.Invoke(new Action(() =>
            {
                RestoreStatusTB.Text = filename;
                // At 100 percent only the file name changes; PlanFinish writes the final progress
                // text.
                if (percent < 100d)
                {
                    CopyProgress.SetPercent(percent, false);
                    CopyProgress.Refresh();
                    string progressText;
                    if (i_RsType == 0)
                    {
                        // Plain restores also show skipped and updated counts. For example, 12
                        // done, 3 skipped and 4 updated of 100 gives 12(3 Skipped,4 Updated)/100
                        // followed by the counter label.
                        progressText = string.Format("{0}({1} Skipped,{2} Updated)/{3}" + AppResources.LFilecounter,
                            CurrentFileCount, SkipedCount, UpdatedCount, i_fileCount, FailCount);
                    }
                    else
                    {
                        progressText = string.Format("{0}/{1}" + AppResources.LFilecounter, CurrentFileCount, i_fileCount);
                    }
                    FileProgressTB.Text = progressText;
                }
            }));
        }

        public void PlanFinish(int CurrentFileCount, int FailCount, int SkipedCount, int UpdatedCount)
        {
            // Runs on the UI thread. Setting IsRestoreFinished here lets a later Next start a new
            // restore without cancelling this one.
            Dispatcher.Invoke(new Action(() =>
            {
                timer.Stop();
                PauseBtn.Visibility = Visibility.Collapsed;
                CancelBtn.Visibility = Visibility.Collapsed;
                ExitBtn.Visibility = Visibility.Visible;
                IsRestoreFinished = true;
                CopyProgress.SetPercent(100d, true);
                RestoreStatusTB.Text = AppResources.LCompleted;
                // The final line always uses the full format with a failed count. For example, 97
                // done, 2 skipped, 5 updated and 3 failed of 100 gives 97(2 Skipped,5
                // Updated)/100, the counter label, then ", 3" and the failed label.
                string progressText = string.Format("{0}({1} Skipped,{2} Updated)/{3}" + AppResources.LFilecounter + ", {4}" + AppResources.LFailed,
                    CurrentFileCount, SkipedCount, UpdatedCount, i_fileCount, FailCount);
                FileProgressTB.Text = progressText;
                MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_info.png", AppResources.MSG_RestoreComplete);
            }));
            // Logged after Invoke returns, outside the UI-thread work.
            AppLog.LogPN(s_PlanName, AppResources.MSG_RestoreComplete);
        }

        public void FailedUIHandle(Exception e)
        {
            // Shuts down the controls the same way as PlanFinish, and hides Resume too, since the
            // failure may arrive while the restore is paused.
            Dispatcher.Invoke(new Action(() =>
            {
                timer.Stop();
                PauseBtn.Visibility = Visibility.Collapsed;
                ResumeBtn.Visibility = Visibility.Collapsed;
                CancelBtn.Visibility = Visibility.Collapsed;
                ExitBtn.Visibility = Visibility.Visible;
                IsRestoreFinished = true;
                RestoreStatusTB.Text = AppResources.LFailed;
                MessageDialog.MessageDialogwithOK(AppResources.LInformation, "/Images/ic_log_fail.png",
                    e is FileNotFoundException ? AppResources.MSG_CannotFindBackupFiles : e.Message);
            }));
            AppLog.LogPN(s_PlanName, e.Message);
        }

        private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = true;
            dialog.IsFolderPicker = true;
            dialog.ShowDialog();
        }

        private void SelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            // Cancelling the dialog leaves DestTB unchanged.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (dialog.FileName != null)
            {
                DestTB.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Returns true when SelectPath matches one of the WMI drive names as a whole string,
        /// ignoring case. An empty list gives false.
        /// </summary>
        private bool CheckODD(string SelectPath)
        {
            if (lstr_CDROM.Count > 0)
            {
                foreach (string drive in lstr_CDROM)
                {
                    if (drive.Equals(SelectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static void Get_WMI_Info(string strQueryLocation, string strQueryNode, ref List<string> strResult)
        {
            // Each result object adds one entry. A missing or unreadable property adds a single
            // space instead, so the list keeps one item per object.
            foreach (ManagementObject managementObject in new ManagementObjectSearcher(strQueryLocation).Get())
            {
                try
                {
                    strResult.Add(managementObject[strQueryNode].ToString());
                }
                catch
                {
                    strResult.Add(" ");
                }
            }
        }

        private void DefaultPathBtn_Checked(object sender, RoutedEventArgs e)
        {
            // Default path disables manual destination entry; OtherPathBtn_Checked enables it
            // again.
            if (DefaultPathBtn.IsChecked.GetValueOrDefault())
            {
                DestTB.IsEnabled = false;
                SelectDestBtn.IsEnabled = false;
            }
        }

        private void OtherPathBtn_Checked(object sender, RoutedEventArgs e)
        {
            if (OtherPathBtn.IsChecked.GetValueOrDefault())
            {
                DestTB.IsEnabled = true;
                SelectDestBtn.IsEnabled = true;
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // These buttons act on rs_process, the process made by the most recent
            // SetAndStartRestoreProcess call.
            rs_process.RestoreCanceled();
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only one of Pause and Resume is visible at a time, so the button shown matches the
            // process state.
            rs_process.Pause();
            PauseBtn.Visibility = Visibility.Collapsed;
            ResumeBtn.Visibility = Visibility.Visible;
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            rs_process.Resume();
            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Collapsed;
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            rs_process.Exit();
        }
    }
}
