/*
 * Drives a two-step WPF restore wizard for one backup plan on a given drive. The first step lists
 * each backup copy found as an .ini file under the drive's .EliteMeta\Data\<plan id> folder.
 * Selecting a copy loads its counts, type, source path and stored password value into window
 * fields. Next checks the choices, then hands those fields to a RestoreProcess that runs the
 * restore. That process reports back through UpdateUI and PlanFinish, while a dispatcher timer
 * shows elapsed time until PlanFinish stops it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Timers;
using System.Management;
using System.Diagnostics;
using System.Windows.Threading;

using EliteCopyResources;
using System.Globalization;

using Microsoft.WindowsAPICodePack.Dialogs;

using MessageBox = System.Windows.MessageBox;


namespace win_elite_csharp
{
    /// <summary>
    /// Interaction logic for RestorePlanWindow.xaml
    /// </summary>
    public partial class RestorePlanWindow : System.Windows.Window
    {
       
        public bool b_PlanNameClicked = false;
        public bool b_PlanDesClicked = false;
        
        public string SourceFilestring = string.Empty;

        public int i_fileCount = 0;
        public int i_folderCount = 0;
        public long l_filesize = 0;
        /// <summary>
        /// The restore run currently tied to this window; it is created by
        /// SetAndStartRestoreProcess and cancelled, paused, resumed or exited from the second
        /// step's buttons.
        /// </summary>
        public System.Threading.Thread previous_thread = null; 
        public RestoreProcess rs_process = null;
        /// <summary>
        /// Set by FileItemSelected from the selected copy's ini; it controls the password check in
        /// FirstNext and the counter text in UpdateUI.
        /// </summary>
        public int i_RsType = 0;// 0: normal 1:ZIP 2: SECURE

        public List<String> PlanNames = new List<string>();

        private DispatcherTimer timer;
        private Stopwatch stopWatch;
        /// <summary>
        /// Written on each timer tick and then copied into TimeElapsedTB.
        /// </summary>
        private string TimeElapsed = "";

        public static string AppName = "GarnoVia";

        /// <summary>
        /// Filled from a background thread started in the constructor, so it may still be empty or
        /// partly filled when read.
        /// </summary>
        private List<string> lstr_CDROM = new List<string>();

        public string s_ID = "";
        public string s_SourceDir = string.Empty;
        public string s_PlanName = string.Empty;
        public string s_folderName = string.Empty;

        /// <summary>
        /// Holds the selected copy's Module value until FirstNext accepts a password, then holds
        /// the key derived from that password, which is what the restore receives.
        /// </summary>
        public string s_PW = string.Empty;
        public string s_currentDrive = string.Empty;

        public bool IsRestoreFinished = false;

        /// <summary>
        /// Builds the copy list at once, then starts a separate thread for the optical-drive WMI
        /// query so that the query does not hold up construction.
        /// </summary>
        public RestorePlanWindow(string PlanID, string DriveLetter)
        {
            InitializeComponent();
            s_ID = PlanID;
            s_currentDrive = DriveLetter;
            DestTB.IsEnabled = false;
            // get CD/DAR drive information by WML
            GetPlanBackupS();
            IsRestoreFinished = false;
            Thread botThread_prepareCD = new Thread(() =>
            {
                Get_WMI_Info("SELECT * FROM Win32_CDROMDrive", "Drive", ref lstr_CDROM);
            });
            botThread_prepareCD.Start();

        }

        /// <summary>
        /// A copy that sets both Compress and Encrypt to 1 is shown as secure, because the Encrypt
        /// check runs second and overwrites the type. List items are added through the dispatcher,
        /// so they appear only after the queued actions run.
        /// </summary>
        private void GetPlanBackupS()
        {            
          
            string destpath = System.IO.Path.Combine(s_currentDrive, ".EliteMeta", "Data", s_ID);
            DirectoryInfo dir = new DirectoryInfo(destpath);
            
            foreach (FileInfo element in dir.GetFiles("*.ini"))
            {

                Uri sUri = null;
                RWIni ini = new RWIni(element.FullName);                

                int type = 0;
                string value = "";
                // check type

                value = ini.ReadValue("Backup Information", "Compress");
                if (value.Equals("1"))
                {
                    type = 1;
                }

                value = ini.ReadValue("Backup Information", "Encrypt");
                if (value.Equals("1"))
                {
                    type = 2;
                }

                switch (type)
                {
                    case 0:
                        sUri = new Uri("Resource/Images/re_Elite_normal_icon.png", UriKind.Relative);
                        break;
                    case 1:
                        sUri = new Uri("Resource/Images/re_Elite_compress_icon.png", UriKind.Relative);
                        break;
                    case 2:
                        sUri = new Uri("Resource/Images/re_Elite_secure_icon.png", UriKind.Relative);
                        break;
                    default:
                        sUri = new Uri("Resource/Images/re_Elite_normal_icon.png", UriKind.Relative);
                        break;
                }

                // The display name drops the last four characters, the ".ini" extension, so
                // "Plan_01.ini" is shown as "Plan_01".
                FileInfo fileElement = element;
                this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RestoreItemListView.Items.Add
                                (new RestoreItem
                                {
                                    uri_ImgUri = sUri,
                                    str_FileName = fileElement.Name.Substring(0, fileElement.Name.Length - 4)
                                });
                        }));
            }
        }

        /// <summary>
        /// Creates a new timer and stopwatch on each call, so the elapsed time restarts from zero
        /// each time a restore starts. The 1 ms interval makes the display refresh as often as the
        /// dispatcher allows.
        /// </summary>
        public void StartTimer()
        {
            this.timer = new System.Windows.Threading.DispatcherTimer();
            this.timer.Tick += new EventHandler(dispatcherTimerTick_);
            this.timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            this.stopWatch = new System.Diagnostics.Stopwatch();
            this.stopWatch.Start();
            this.timer.Start();
        }

        private void dispatcherTimerTick_(object sender, EventArgs e)
        {
            TimeElapsed = this.ConvertToTimeSpan(this.stopWatch.Elapsed.TotalSeconds);

            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TimeElapsedTB.Text = TimeElapsed;
                }));
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Restore Update Elapsed time Error", ex.ToString());
            }

        }

        /// <summary>
        /// For 3725.4 seconds, the hours are floor(1.03) = 1, the minutes are floor(125.4 / 60) = 2
        /// and the seconds are floor(5.4) = 5, which gives "01:02:05". Hours above 99 print with
        /// more digits, because the format only pads to at least two.
        /// </summary>
        public string ConvertToTimeSpan(double time)
        {
            double hours = Math.Floor(time / 3600);
            double minutes = Math.Floor((time % 3600) / 60);
            double seconds = Math.Floor(time % 60);
            return string.Format(CultureInfo.CurrentCulture, "{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
        }

        /// <summary>
        /// The checks run in order: a copy must be selected, a custom destination must not be
        /// empty, and a secure copy needs a matching password. The per-copy fields it uses (s_PW,
        /// i_RsType, s_SourceDir and the rest) come from FileItemSelected, not from the selected
        /// item itself.
        /// </summary>
        private void FirstNext_Click(object sender, RoutedEventArgs e)
        {
            // must select one
            RestoreItem item = (RestoreItem)RestoreItemListView.SelectedItem;

            if (item == null)
            {
                MessageBox.Show(System.Windows.Application.Current.FindResource("MSG_PleaseSelectABackupCopy") as string,
                   "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // destination must select one
            if (OtherPathBtn.IsChecked == true)
            {
                if (DestTB.Text == "" || DestTB.Text == string.Empty)
                {
                    MessageBox.Show(System.Windows.Application.Current.FindResource("MSG_PleaseChooseAnotherOne") as string,
                       "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // check PW
            if (i_RsType == 2)
            {
                if (PWBox.Password == "" || PWBox.Password == string.Empty)
                {
                    MessageBox.Show(System.Windows.Application.Current.FindResource("MSG_PasswordCannotBeBlank") as string,
                    "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string sPWD = PWBox.Password;
                sPWD = TextEncrypt.MD5Hasher(sPWD, 1);

                // careful !! only fits s_PW and sPWD are both 32 digit
                // Module holds a hash of the archive password (older backups hold the key itself).
                if (!TextEncrypt.MD5Hasher(sPWD, 3).Equals(s_PW) && !sPWD.Equals(s_PW))
                {
                    MessageBox.Show(System.Windows.Application.Current.FindResource("MSG_PasswordDoesNotMatch") as string,
                    "GarnoVia", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The restore opens the archive with the key made again from the password.
                s_PW = sPWD;
            }
            // A run started earlier, after the user went Back, is still in progress here, so it is
            // cancelled before a new one is created.
            if (rs_process != null && !IsRestoreFinished)
                rs_process.RestoreCanceled();
            if (timer != null)
                timer.Stop();
            FirstGrid.Visibility = Visibility.Collapsed;
            SecondGrid.Visibility = Visibility.Visible;
            SetAndStartRestoreProcess();
            if (DefaultPathBtn.IsChecked == true)
                ShowDestTB.Text = System.Windows.Application.Current.FindResource("LDefaultPath") as string;
            else
                ShowDestTB.Text = DestTB.Text;

            PlanNameTB.Text = s_PlanName;
            this.StartTimer();
        }

        private void FirstCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Only switches the visible grid; any restore already started keeps running until
        /// FirstNext or a close cancels it.
        /// </summary>
        private void SecondBack_Click(object sender, RoutedEventArgs e)
        {
            FirstGrid.Visibility = Visibility.Visible;
            SecondGrid.Visibility = Visibility.Collapsed;
        }

        private void SecondNext_Click(object sender, RoutedEventArgs e)
        {            
            this.DialogResult = true;
            this.Close();
        }

        private void SecondCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// If none of the three overwrite buttons is checked, the mode stays at KeepNew.
        /// </summary>
        private void SetAndStartRestoreProcess()
        {
            rs_process = new RestoreProcess();

            bool bb_Default = true;
            Overwrite oo_overwrite;

            if (OtherPathBtn.IsChecked == true)
                bb_Default = false;            

            oo_overwrite = Overwrite.KeepNew;
            if (KeepNewBtn.IsChecked == true)
            {
                oo_overwrite = Overwrite.KeepNew;
            }
            else if (OverwriteBtn.IsChecked == true)
            {
                oo_overwrite = Overwrite.OverWrite;
            }
            else if (SkipBtn.IsChecked == true)
            {
                oo_overwrite = Overwrite.Skip;
            }
                        
            // The first three characters of the stored path are replaced with the current drive.
            // If the stored value is "E:\Backups\X" and s_currentDrive is "F:\", the result is
            // "F:\Backups\X".
            s_SourceDir = s_currentDrive + s_SourceDir.Remove(0, 3);
                        
            // Passing this window lets the process call UpdateUI and PlanFinish on it.
            rs_process.SetupPlanContents(s_ID, s_SourceDir, s_PlanName,
                s_folderName, i_fileCount, i_RsType, bb_Default, DestTB.Text, oo_overwrite, s_PW, this);
            rs_process.Start();
        }

        /// <summary>
        /// Must run for a copy before FirstNext, because it sets the fields that the restore is
        /// started with. A FileSize value that cannot be parsed leaves the size at 0, shown as "0
        /// B".
        /// </summary>
        private void FileItemSelected(object sender, MouseButtonEventArgs e)
        {
            var item = sender as System.Windows.Controls.ListViewItem;
            RestoreItem restore = (RestoreItem)item.DataContext;

            string destpath = System.IO.Path.Combine(s_currentDrive, ".EliteMeta", "Data", s_ID, restore.str_FileName) + ".ini";
            RWIni ini = new RWIni(destpath);
            FileCountTB.Text = ini.ReadValue("Backup Information", "FileCount");
            string ss = "";
            long ll = 0;
            int RsType = 0;

            ss = ini.ReadValue("Backup Information", "FileSize");
            long.TryParse(ss, out ll);
            FileSizeTB.Text = GetBytesReadable(ll);

            ss = ini.ReadValue("Backup Information", "Compress");
            if (ss.Equals("1"))
            {
                CompressTB.Text = System.Windows.Application.Current.FindResource("LYes") as string;
                RsType = 1;
            }
            else
                CompressTB.Text = System.Windows.Application.Current.FindResource("LNo") as string;

            // As in GetPlanBackupS, Encrypt is checked after Compress, so a copy with both flags
            // counts as type 2.
            ss = ini.ReadValue("Backup Information", "Encrypt");
            if (ss.Equals("1"))
            {
                EncryptTB.Text = System.Windows.Application.Current.FindResource("LYes") as string;
                RsType = 2;
            }
            else
                EncryptTB.Text = System.Windows.Application.Current.FindResource("LNo") as string;

            DestinationTB.Text = s_currentDrive + ini.ReadValue("Backup Information", "Destination").Remove(0, 3);


            s_PW = ini.ReadValue("Backup Information", "Module");

            int.TryParse(ini.ReadValue("Backup Information", "FileCount"), out i_fileCount);
            s_SourceDir = ini.ReadValue("Backup Information", "Destination");
            s_PlanName = ini.ReadValue("Backup Information", "PlanName");
            s_folderName = restore.str_FileName;
            i_RsType = RsType;

            if (RsType == 2)
                PWPanel.Visibility = Visibility.Visible;
            else
                PWPanel.Visibility = Visibility.Collapsed;

            // Hidden, unlike Collapsed, keeps the panel's layout space, so the window layout does
            // not shift between copy types.
            if (RsType == 0)
                DuplicateStackPN.Visibility = Visibility.Visible;
            else
                DuplicateStackPN.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the calling worker thread waits until the controls
        /// are updated. At 100 percent only the status text changes; PlanFinish shows the final bar
        /// and counts.
        /// </summary>
        public void UpdateUI(string filename, double percent, int CurrentFileCount, int FailCount, int SkipedCount,int UpdatedCount)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                RestoreStatusTB.Text = filename;

			    if (percent < 100) {
				    CopyProgress.SetPercent(percent, false);
				    CopyProgress.Refresh();
				    string content5 = "";
				    // Only normal copies report skipped and updated counts; compressed and secure
				    // copies show just done/total.
				    if (i_RsType == 0) {
					    string surtr = "{0}({1} Skipped,{2} Updated)/{3}" + System.Windows.Application.Current.FindResource ("LFilecounter") + ", {4}" + System.Windows.Application.Current.FindResource ("LFailed");
					    content5 = String.Format (surtr, CurrentFileCount, SkipedCount, UpdatedCount, i_fileCount, FailCount);
				    } else {
					    content5 = String.Format ("{0}/{1}" + System.Windows.Application.Current.FindResource ("LFilecounter"), CurrentFileCount, i_fileCount);
				    }
				    FileProgressTB.Text = content5;
			    }
            }));
        }

        /// <summary>
        /// Setting IsRestoreFinished here makes CloseBtn call Exit rather than cancel, and keeps
        /// FirstNext from cancelling a finished run. The message box runs inside Invoke, so the log
        /// line is written only after the user dismisses it.
        /// </summary>
        public void PlanFinish(int CurrentFileCount, int FailCount, int SkipedCount,int UpdatedCount)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                timer.Stop();
                PauseBtn.Visibility = Visibility.Collapsed;
                CancelBtn.Visibility = Visibility.Collapsed;
                ExitBtn.Visibility = Visibility.Visible;
                IsRestoreFinished = true;
                CopyProgress.SetPercent(100, true);
                RestoreStatusTB.Text = System.Windows.Application.Current.FindResource("LCompleted")as string;		
			    string surtr = "{0}({1} Skipped,{2} Updated)/{3}" + System.Windows.Application.Current.FindResource ("LFilecounter") + ", {4}" + System.Windows.Application.Current.FindResource ("LFailed");			
                string content5 = String.Format(surtr, CurrentFileCount, SkipedCount, UpdatedCount, i_fileCount, FailCount);
                FileProgressTB.Text = content5;		

                MessageBox.Show(System.Windows.Application.Current.FindResource("MSG_RestoreComplete") as string, "GarnoVia",
                         MessageBoxButton.OK, MessageBoxImage.Information);
            }));
            AppLog.LogPN(s_PlanName, System.Windows.Application.Current.FindResource("MSG_RestoreComplete").ToString());            
        }

        private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = true;
            dialog.IsFolderPicker = true;
            CommonFileDialogResult result = dialog.ShowDialog();
        }

        /// <summary>
        /// Closing or cancelling the picker leaves the current destination text unchanged.
        /// </summary>
        private void SelectDestBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            CommonFileDialogResult result = dialog.ShowDialog();

            if (result != CommonFileDialogResult.Ok)
            {
                return;
            }
            if (dialog.FileName != null)
            {
                this.DestTB.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Each branch shifts right by ten bits less than its unit and then divides by 1024, so a
        /// fraction is kept. For 1,572,864 bytes: it is at least 0x100000 (2^20), so readable =
        /// 1572864 &gt;&gt; 10 = 1536, then 1536 / 1024 = 1.5, which gives "1.5 MB".
        /// </summary>
        public string GetBytesReadable(long i)
        {
            // Get absolute value
            long absolute_i = (i < 0 ? -i : i);
            // Determine the suffix and readable value
            string suffix;
            double readable;
            // The thresholds are 2^60, 2^50, 2^40, 2^30, 2^20 and 2^10. They are compared against
            // the absolute value, so a negative size gets the same suffix as a positive one.
            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
                readable = (i >> 50);
            }
            else if (absolute_i >= 0x4000000000000) // Petabyte
            {
                suffix = "PB";
                readable = (i >> 40);
            }
            else if (absolute_i >= 0x10000000000) // Terabyte
            {
                suffix = "TB";
                readable = (i >> 30);
            }
            else if (absolute_i >= 0x40000000) // Gigabyte
            {
                suffix = "GB";
                readable = (i >> 20);
            }
            else if (absolute_i >= 0x100000) // Megabyte
            {
                suffix = "MB";
                readable = (i >> 10);
            }
            else if (absolute_i >= 0x400) // Kilobyte
            {
                suffix = "KB";
                readable = i;
            }
            else
            {
                return i.ToString("0 B"); // Byte
            }
            // Divide by 1024 to get fractional value
            readable = (readable / 1024);
            // Return formatted number with suffix
            return readable.ToString("0.### ") + suffix;
        }


        // check in ODD's drive or not
        private bool CheckODD(string SelectPath)
        {
            if (lstr_CDROM.Count > 0)
            {
                foreach (string str_value in lstr_CDROM)
                {
                    if (str_value.Equals(SelectPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Adds one entry per returned object. When reading the property throws, a single space is
        /// stored in its place, so the list still has one entry per device.
        /// </summary>
        private static void Get_WMI_Info(string strQueryLocation, string strQueryNode, ref List<string> strResult)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(strQueryLocation);
            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    strResult.Add(queryObj[strQueryNode].ToString());
                }
                catch
                {
                    strResult.Add(" ");
                }
            }
        }


#region Smart Restore 2.0
        /// <summary>
        /// A custom destination can only be typed or browsed while OtherPathBtn is checked; the
        /// constructor starts with the text box disabled.
        /// </summary>
        private void DefaultPathBtn_Checked(object sender, RoutedEventArgs e)
        {
            if (DefaultPathBtn.IsChecked == true)
            {
                DestTB.IsEnabled = false;
                SelectDestBtn.IsEnabled = false;
            }
        }

        private void OtherPathBtn_Checked(object sender, RoutedEventArgs e)
        {
            if (OtherPathBtn.IsChecked == true)
            {
                DestTB.IsEnabled = true;
                SelectDestBtn.IsEnabled = true;
            }
        }
        
        /// <summary>
        /// Assumes rs_process exists, which holds once FirstNext has shown the second step.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            rs_process.RestoreCanceled();            
            this.DialogResult = false;
            this.Close();
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// Exit is used here instead of RestoreCanceled; the run is already done, because
        /// PlanFinish is what makes this button visible.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            rs_process.Exit();
            this.DialogResult = true;
            this.Close();
        }
#endregion


        #region WINDOWS CONTROL
        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// A finished run is exited and the dialog result is true. Otherwise any started run is
        /// cancelled and the result is false. Before any restore starts, rs_process is null, so
        /// only the dialog result is set.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (IsRestoreFinished)
            {
                rs_process.Exit();
                this.DialogResult = true;
            }
            else
            {
                if (rs_process != null)
                    rs_process.RestoreCanceled();
                this.DialogResult = false;
            }
            this.Close();
        }

        #endregion
    }

}
