/*
 * Extracts a user-chosen .enc archive into the archive's own folder on a background thread using
 * SevenZipSharp. DecryptBtn_Click checks the input, copies the path and password into fields and
 * starts DecryptThreadFunction, keeping the thread in t_current_Decrypt so the Stop, Cancel, Pause
 * and Resume buttons can act on it. Extractor events push progress to the UI through the
 * Dispatcher and record the last started and last finished entry names; a mismatch between them
 * marks the run failed. DecryptFailed, DecryptFinish and CancelBtn_Click each restore the input
 * panels and clear the tracking fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using SevenZip;

namespace win_elite_csharp
{
    /// <summary>
    /// DecryptPg.xaml에 대한 상호 작용 논리
    /// </summary>
    /// 
    public partial class DecryptPg : System.Windows.Controls.Page
    {
        public string s_SourcePath = string.Empty;
        public string AppName = "GarnoVia";
        public string s_PW = string.Empty;
        /// <summary>
        /// Worker started by DecryptBtn_Click; it is replaced on each start and is the thread the
        /// Stop, Cancel, Pause, Resume and CheckFileStart handlers act on.
        /// </summary>
        public Thread t_current_Decrypt;
        public FileSystemWatcher sourceWatcher;
        public FileSystemWatcher destWatcher;
        private FileStream current_fs;
        public SevenZipExtractor current_Exractor;
        /// <summary>
        /// Name of the entry whose extraction started last; compared with s_LastExtractedFile to
        /// spot an entry that started but never finished.
        /// </summary>
        public string s_LastExtractingFile = string.Empty;
        public string s_LastExtractedFile = string.Empty;
        /// <summary>
        /// Set by CheckHoleFinish or CheckFileStart when an entry did not finish; read once
        /// extraction returns to choose between DecryptFailed and DecryptFinish.
        /// </summary>
        public bool b_EX_FailFlag = false;
        /// <summary>
        /// Static, so each new page replaces the tracker shared by every instance.
        /// </summary>
        public static GoogleTracker Gtracker;
        public DecryptPg(MainWindow mainWindow)
        {
            InitializeComponent(); // designer.cs 초기화코드..
            Gtracker = new GoogleTracker("UA-00000000-0");
        }


        private void StopDecryptBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only aborts; unlike CancelBtn_Click it does not reset the panels or the tracking
            // fields.
            if (t_current_Decrypt != null && t_current_Decrypt.IsAlive)
            {
                try // 이미 죽어있을 수 있으니...
                {
                    t_current_Decrypt.Abort();
                }
                catch (Exception)
                {
                }
            }
        }


        private void SelectFileBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog OPdialog = new CommonOpenFileDialog();
            OPdialog.Multiselect = false;
            // Only .enc files are offered; the chosen path goes into SourceTB and is read when
            // decryption starts.
            OPdialog.Filters.Add(new CommonFileDialogFilter("Elite Files" , "*.enc"));
            var result = OPdialog.ShowDialog();

            if (result != CommonFileDialogResult.Ok)
            {
                return;
            }
            else
            {
                if(!(OPdialog.FileName == null))
                    SourceTB.Text = OPdialog.FileName;
            }
        }

        private void DecryptBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Decrypt, null, null);
            if (SourceTB.Text == string.Empty || SourceTB.Text == null || SourceTB.Text == "")
            {
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_SelectOneDecryptFile"), AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (PWBox.Password.Equals(""))
            {
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_PasswordCannotBeBlank"), AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            RegistryKey syncSubKey = null;
            // OpenSubKey returns null when the key is missing, so decryption is refused whenever
            // the sync subkey exists under the current user.
            syncSubKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
            if (syncSubKey != null)
            {
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_pleaseStopSync"), AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return; ;
            }
            DecryptPanel.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Visible;
            ProgressBlock.Visibility = Visibility.Visible;
            // Copied into fields because the worker thread reads them and may not touch the
            // controls directly.
            s_PW = PWBox.Password;
            s_SourcePath = SourceTB.Text;
            Thread t_DecryptEliteObject = new Thread(DecryptThreadFunction);
            t_current_Decrypt = t_DecryptEliteObject;
            t_DecryptEliteObject.Start();
        }

        private void DecryptThreadFunction()
        {
            try
            {
                String dll = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll");
                // The native library path must be set before the first SevenZipExtractor is
                // created below.
                SevenZipBase.SetLibraryPath(dll);
                string s_SourceDir = string.Empty; //폴더만...
                // The typed password is replaced by the value from TextEncrypt.MD5Hasher, and that
                // value is what opens the archive, so s_PW no longer holds the typed text after
                // this line.
                s_PW = TextEncrypt.MD5Hasher(s_PW, 3);
                if (File.Exists(s_SourcePath))
                {

                    FileInfo fi = new FileInfo(s_SourcePath);
                    s_SourceDir = fi.DirectoryName; //폴더만...

                    // Shown from the worker thread, so extraction does not begin until the user
                    // closes this dialog.
                    MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_StayThisPage"), AppName, MessageBoxButton.OK, MessageBoxImage.Information);

                    using (SevenZipExtractor tmp = new SevenZipExtractor(s_SourcePath, s_PW))
                    {
                        int idx = 0;
                        if (tmp.Check())
                        {
                            idx++;
                        }
                        else
                            idx--;
                        string s_tmp = tmp.Password;
                        tmp.Extracting += new EventHandler<ProgressEventArgs>(UpdateProgress);
                        tmp.FileExtractionFinished += new EventHandler<FileInfoEventArgs>(CheckFileFinish);
                        tmp.FileExtractionStarted += new EventHandler<FileInfoEventArgs>(CheckFileStart);
                        tmp.ExtractionFinished += new EventHandler<EventArgs>(CheckHoleFinish);
                        // Every entry is checked before anything is written, so one bad entry name
                        // stops the whole run with no files extracted.
                        foreach (ArchiveFileInfo entry in tmp.ArchiveFileData)
                        {
                            if (!IsInsideFolder(s_SourceDir, entry.FileName))
                            {
                                throw new InvalidDataException("Archive entry points outside the target folder: " + entry.FileName);
                            }
                        }
                        tmp.ExtractArchive(s_SourceDir);
                    }

                }
                else
                    throw new FileNotFoundException("Source file not found: " + s_SourcePath);

                // Reaching here means ExtractArchive returned; a flag set by CheckHoleFinish still
                // turns the run into a failure.
                if (b_EX_FailFlag)
                {
                    DecryptFailed();
                    AppLog.LogCF("DecrptyFunction Failed(Possibly PW error)");
                }
                else
                    DecryptFinish();
                s_LastExtractedFile = string.Empty;
                s_LastExtractingFile = string.Empty;
                b_EX_FailFlag = false;
            }
            catch (ThreadAbortException)
            {
                
            }
            catch (Exception ex)
            {
                DecryptFailed();
                AppLog.LogEX("DecrptyFunction", "" + ex.ToString());
            }

        }

        /// <summary>
        /// Returns true when entryName, resolved against baseDir, stays inside it. Example: baseDir
        /// "C:\out" becomes root "C:\out\"; entry "..\x.txt" resolves to "C:\x.txt", which does not
        /// start with the root, so false. The added separator stops "C:\out2\x" from passing as
        /// inside "C:\out". A null entry resolves to the root itself and passes; the comparison
        /// ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            string root = System.IO.Path.GetFullPath(baseDir);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entryName ?? string.Empty));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void CheckHoleFinish(object sender, EventArgs e)
        {
            // Catches the last entry: it started but never raised FileExtractionFinished, so the
            // two names still differ after the archive ends.
            if (!s_LastExtractedFile.Equals(s_LastExtractingFile)) // Hash 실패임 ... 파일은 extract 되었지만, 해시 예외 발생...
            {
                b_EX_FailFlag = true;
            }
        }

        /// <summary>
        /// Records the entry only once it has been fully written.
        /// </summary>
        void CheckFileFinish(object sender, FileInfoEventArgs e) // 매 파일의 압축 해제가 끝나는 시점(파일 완성후...)
        {
            s_LastExtractedFile = e.FileInfo.FileName;
        }

        void CheckFileStart(object sender, FileInfoEventArgs e) // 매 파일의 압축 해제 시작할때
        {
            // Both names start empty, so the first entry always passes. Example: A starts and
            // finishes, so both names are "A" and B starts cleanly; if B never finishes, then when
            // C starts the names are "A" and "B", which marks failure and aborts the worker.
            if (!s_LastExtractedFile.Equals(s_LastExtractingFile)) // 그전 파일의 압축해제가 끝난후... 다음 파일의 압축해제를 시작했을때 두 문자열이 다르다면 Exception
            {
                
                b_EX_FailFlag = true;
                DecryptFailed();
                if (t_current_Decrypt != null && t_current_Decrypt.IsAlive)
                {
                    t_current_Decrypt.Abort();
                }
            }
            // Updated after the check so the comparison uses the previous entry's name.
            s_LastExtractingFile = e.FileInfo.FileName;
        }

        private void DecryptFailed()
        {
            // Invoke is synchronous, so the fields below are cleared only after the dialog is
            // closed and the panels are restored.
            this.Dispatcher.Invoke(new Action(() =>
                  {
                      MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_DecryptionFailed"), AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                      PauseBtn.Visibility = Visibility.Visible;
                      ResumeBtn.Visibility = Visibility.Collapsed;
                      ButtonPanel.Visibility = Visibility.Collapsed;
                      DecryptPanel.Visibility = Visibility.Visible;
                      ProgressBlock.Visibility = Visibility.Hidden;
                      DecryptProgress.SetPercent(0, true);
                      DecryptProgress.Refresh();
                  }));
            s_LastExtractedFile = string.Empty;
            s_LastExtractingFile = string.Empty;
            b_EX_FailFlag = false;
        }


        private void DecryptFinish()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
               
                // Shows 100 while the completion dialog is open; the bar drops to 0 once it is
                // closed.
                DecryptProgress.SetPercent(100, false);
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("MSG_DecryptionCompleted"), AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Collapsed;
                ButtonPanel.Visibility = Visibility.Collapsed;
                DecryptPanel.Visibility = Visibility.Visible;
                ProgressBlock.Visibility = Visibility.Hidden;
                DecryptProgress.SetPercent(0, true);
                DecryptProgress.Refresh();
            }
       ));
        }


        private void UpdateProgress(object sender, ProgressEventArgs e)
        {
                 // Synchronous Invoke makes extraction wait for each progress update to reach the
                 // UI thread.
                 this.Dispatcher.Invoke(new Action(() =>
            {
                DecryptProgress.SetPercent(e.PercentDone, false);
                DecryptProgress.Refresh();
            }));
        }


        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Decrypt != null && t_current_Decrypt.IsAlive)
            {
                try // 이미 죽어있을 수 있으니...
                {
#pragma warning disable 612, 618
                    // Aborting a suspended thread raises ThreadStateException, so a paused worker
                    // is resumed first.
                    if ((t_current_Decrypt.ThreadState & System.Threading.ThreadState.Suspended) != 0)
                        t_current_Decrypt.Resume();
#pragma warning restore 612, 618
                    t_current_Decrypt.Abort();
                    if (current_fs != null)
                        current_fs.Dispose();
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Cancel Decrypt Error" , ""+ex.ToString());
                }
            }
            // Runs whether or not a worker existed, returning the page to the input state directly
            // because the click handler is already on the UI thread.
            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Collapsed;
            DecryptPanel.Visibility = Visibility.Visible;
            ProgressBlock.Visibility = Visibility.Hidden;
            s_LastExtractedFile = string.Empty;
            s_LastExtractingFile = string.Empty;
            b_EX_FailFlag = false;
            DecryptProgress.Value = 0;
        }


        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Decrypt != null)
            {
                try // 이미 죽어있을 수 있으니...
                {
#pragma warning disable 612, 618
                    // Resume on a thread that is not suspended or has ended throws; the exception
                    // is only logged and the buttons still switch back.
                    t_current_Decrypt.Resume();
#pragma warning restore 612, 618
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Resume Decrypt Error" , ""+ex.ToString());
                }
            }
            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Collapsed;


        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Decrypt != null)
            {
                try // 이미 죽어있을 수 있으니...
                {
#pragma warning disable 612, 618
                    // Only null is checked; Suspend on an ended thread throws, which is logged
                    // while the buttons still switch to Resume.
                    t_current_Decrypt.Suspend();
#pragma warning restore 612, 618
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Pasue Decrypt Error" , ""+ex.ToString());
                }
            }
            PauseBtn.Visibility = Visibility.Collapsed;
            ResumeBtn.Visibility = Visibility.Visible;
        }



    }
}
