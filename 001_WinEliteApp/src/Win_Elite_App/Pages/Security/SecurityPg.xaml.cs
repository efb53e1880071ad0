/*
 * Encrypts a chosen file or folder into a password-protected 7z archive with an .enc extension,
 * and extracts such an archive again, each on a worker thread while a modal progress dialog runs
 * on the UI thread. A click handler collects the source path and password from shared global_var
 * state, starts EncryptThreadFunction or DecryptThreadFunction, then shows a dialog whose Cancel
 * button aborts that worker. The workers reach the UI only through Dispatcher.Invoke, ending in
 * EncryptFinish or EncryptFailed and DecryptFinish or DecryptFailed, which close the dialog and
 * may delete the source. Encryption shows a timer-driven estimated percentage, while decryption
 * shows the extractor's own progress and tracks per-file start and finish events to spot an
 * incomplete extraction. The source path, password, timer and analytics parameter dictionary are
 * fields shared by the handlers, workers and callbacks.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using SharpSevenZip;
using SharpSevenZip.EventArguments;
using SharpSevenZip.Exceptions;
using Win_Elite_App.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Xml.Xsl;

using FirstFloor.ModernUI.Windows.Navigation;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Threading;
 
using Microsoft.Win32;
using System.Xml.XPath;
 
using System.Windows.Markup;
using System.Diagnostics.Eventing.Reader;
using Google;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Media.TextFormatting;

namespace Win_Elite_App.Pages.Security
{
    /// <summary>
    /// SecurityPg.xaml 的互動邏輯
    /// </summary>
    /// 
    public partial class SecurityPg : UserControl
    {
        /// <summary>
        /// Handle of the running encryption worker, kept so the dialog's Cancel button can test
        /// IsAlive and abort it.
        /// </summary>
        public Thread t_current_encrypt;
        /// <summary>
        /// Output stream the Cancel handlers dispose after aborting a worker; only the single-file
        /// encryption branch assigns it.
        /// </summary>
        private FileStream current_fs;
        /// <summary>
        /// Static, so one timer is shared by every instance of the page; each encryption run
        /// replaces it with a new one-second timer, and finish, failure and cancel stop and dispose
        /// it.
        /// </summary>
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Counts timer ticks, not percent: OnTimedEvent adds one per tick, and the displayed
        /// percent is this count divided by 30.
        /// </summary>
        private int timerPercent = 0;
        /// <summary>
        /// Path to encrypt or decrypt, written by the click handlers on the UI thread and read by
        /// the worker thread.
        /// </summary>
        public string s_SourcePath = string.Empty;
        /// <summary>
        /// The worker replaces this with the string returned by TextEncrypt.MD5Hasher before using
        /// it, and each click handler reloads it from global_var before starting a worker, so the
        /// transform is applied once per run.
        /// </summary>
        public string s_PW = string.Empty;
        /// <summary>
        /// The same dictionary is passed by ref to every GA4 tracking call, with Value, Result and
        /// Reason entries added as a run goes on.
        /// </summary>
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        /// <summary>
        /// Stream the encryption worker writes the archive into; the worker's catch blocks dispose
        /// it before deleting a partial output file.
        /// </summary>
        private FileStream fs;
        /// <summary>
        /// Static, so these trackers are shared by all instances and replaced each time a page is
        /// constructed.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;
        public static ModernDialog EncNowDialog;
        /// <summary>
        /// One progress view is reused as the content of every encryption dialog, which is why its
        /// progress and finished flag are reset before each show.
        /// </summary>
        private EncryptNow EncNow = new EncryptNow();

        public Thread t_current_Decrypt;
        /// <summary>
        /// The last file names the extractor reported as started and as finished; CheckFileStart
        /// and CheckHoleFinish compare them to detect a file whose extraction never finished.
        /// </summary>
        public string s_LastExtractingFile = string.Empty;
        public string s_LastExtractedFile = string.Empty;
        public SharpSevenZipExtractor current_Exractor;
        /// <summary>
        /// Set by a failed password Check or by a start/finish name mismatch; DecryptThreadFunction
        /// reads it after extraction to choose between DecryptFinish and DecryptFailed.
        /// </summary>
        public bool b_EX_FailFlag = false;
        public static ModernDialog DecNowDialog;
        /// <summary>
        /// Reused as the content of every decryption dialog, so its progress and finished flag are
        /// reset before each show.
        /// </summary>
        private DecryptNow DecNow = new DecryptNow();

        public SecurityPg()
        {
            InitializeComponent();

            // Each construction replaces the static trackers, so every instance afterwards uses
            // the ones made last.
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            GA4tracker = new GoogleTracker_GA4();
           
        }

        /// <summary>
        /// Lets the user pick an item, validates it, asks for a password twice, then starts
        /// EncryptThreadFunction and blocks in the modal progress dialog until the run finishes,
        /// fails or is cancelled.
        /// </summary>
        private void EncryptBtnClick(object sender, RoutedEventArgs e)
        {
            InfodialogFileExplorer explorerDialog = new InfodialogFileExplorer(Win_Elite_App.Resources.Resources.LSelectWhat,null);
            explorerDialog.ShowDialog();

            // A cancelled picker ends here with no tracking and no state change.
            if (explorerDialog.DialogResult == false) return;

            // The picker's selection is read from global_var.FileSystemObjectInfos; a null or
            // empty list is reported as nothing selected.
            if (global_var.FileSystemObjectInfos == null || !global_var.FileSystemObjectInfos.Any())
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                return;
            }
            else
            {
                // Only the first selected item is encrypted; any further ones are ignored.
                var currentlocal = global_var.FileSystemObjectInfos.First().FileSystemInfo.FullName;

                //第 1 個判斷點：如果是根目錄則送出錯誤訊息
                if (currentlocal.Length == 3)
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                    return;
                }

                if (currentlocal != null)
                {
                    // The shared selection is cleared so the next picker run starts empty and this
                    // selection cannot be picked up again.
                    global_var.FileSystemObjectInfos = null;

                    s_SourcePath = currentlocal;  // 加密的路徑

                    //track
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Encrypt, null, null);
                    AppLog.LogCrash(WhatEvent.Func_Encrypt + "----------\r\nSource: " + currentlocal + "\r\n");

                    //GA4 track
                    parameters.Add(EventParameter.Value, Value.Encrypt);
                    GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);


                    // s_SourcePath was just set from a non-null path, so this branch only catches
                    // an empty full name.
                    if (s_SourcePath == String.Empty || s_SourcePath == null || s_SourcePath == "")
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                        //track
                        parameters.Add(EventParameter.Result, Result.Fail);
                        parameters.Add(EventParameter.Reason, "Encrypt-" + Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                        GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
                    }
                    else
                    {
                        // The checks below read the entries from global_var.sPWencryptTask and
                        // global_var.sPWConfirmencryptTask after this dialog returns.
                        Boolean b = MessageDialog.MessageDialogwith2PWStartCancel(Win_Elite_App.Resources.Resources.LEncryption, "/Images/security_png/ic_log_encrypt.png", Win_Elite_App.Resources.Resources.MSG_PasswordforEncrypt);

                        // Only a false result is checked: with an empty password it returns
                        // silently, and with a mismatched confirmation it shows a message; a false
                        // result with a matching non-empty password, or any true result, carries
                        // on to encryption.
                        if ((b == false) && (global_var.sPWencryptTask == ""))
                        {
                            return;
                        }

                        if ((b == false) && (global_var.sPWencryptTask != global_var.sPWConfirmencryptTask))
                        {
                            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch);
                            return;
                        }

                        // With sync enabled, encryption is refused while the Sync subkey under
                        // HKEY_CURRENT_USER\SOFTWARE exists, which is taken to mean sync is
                        // running.
                        if (global_var.bUseSync == true)
                        {
                            RegistryKey isRunning = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync");
                            if (isRunning != null)
                            {
                                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_pleaseStopSync);
                                return;

                            }
                        }

                        try
                        {
                            // Sums every file's length under the source, recursively. A folder
                            // holding only zero-length files sums to 0 and is refused as empty.
                            // For a single file GetFiles throws, the catch lets the run go on, so
                            // this check only applies to folders.
                            long folderSize = Directory.GetFiles(s_SourcePath, "*", SearchOption.AllDirectories).Sum(f => (new FileInfo(f).Length));
                            if(folderSize == 0)
                            {
                                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_emptyFolder);
                                //track
                                parameters.Add(EventParameter.Result, Result.Fail);
                                parameters.Add(EventParameter.Reason, "Encrypt-" + Win_Elite_App.Resources.Resources.MSG_emptyFolder);
                                GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
                                return;
                            }
                        }
                        catch(Exception ee) { }

                        // Copied before the worker starts, because the worker reads s_PW and then
                        // overwrites it with its transformed form.
                        s_PW = global_var.sPWencryptTask;
                        // The worker starts before the dialog exists; the dialog is shown modally
                        // below, and the worker's Dispatcher.Invoke calls run inside its message
                        // loop.
                        Thread t = new Thread(EncryptThreadFunction);  //開啟加密的執行緒
                        t_current_encrypt = t;
                        t.Start();

                        EncNowDialog = new ModernDialog
                        {
                            Title = Win_Elite_App.Resources.Resources.LEncryption,
                            Content = EncNow,
                            SizeToContent = SizeToContent.WidthAndHeight
                        };

                        EncNow.IsEncryptFinished = false; // 加密進度百分比清除、避免使用者在同一個程式上按取消加密、再重新加密、進度為0可是要顯示100、導致卡住

                        // Cancel is the only button. While the run is unfinished it aborts the
                        // worker, disposes current_fs, resets the progress display and stops the
                        // timer; after EncryptFinish has set IsEncryptFinished it just closes the
                        // dialog with a true result.
                        var cancelBtn = new Button { Content = Win_Elite_App.Resources.Resources.LCancel, Style = new System.Windows.Style(typeof(Button), FindResource("PawButton") as Style) };
                        cancelBtn.Click += (s, ee) =>
                        {
                            if (!EncNow.IsEncryptFinished)
                            {
                                EncNowDialog.DialogResult = false;
                                if (t_current_encrypt != null)
                                    if (t_current_encrypt.IsAlive)
                                    {
                                        try
                                        {
                                            // Abort raises ThreadAbortException in the worker,
                                            // which its general catch handles by disposing fs and
                                            // deleting the partial archive.
                                            t_current_encrypt.Abort();
                                            if (current_fs != null)
                                            {
                                                current_fs.Dispose();
                                            }

                                            //track
                                            parameters.Add(EventParameter.Result, Result.Cancel);
                                            GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppLog.LogEX("Cancel Encrypt Error", ex.ToString());
                                            //track
                                            parameters.Add(EventParameter.Result, Result.Fail);
                                            parameters.Add(EventParameter.Reason, "Encrypt-" + ex.ToString());
                                            GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
                                        }
                                    }
                                EncNow.EncryptProgress.Value = 0;
                                EncNow.EncryptProgressTB.Text = "0%";
                                timerPercent = 0;
                                if (aTimer != null)
                                {
                                    aTimer.Stop();
                                    aTimer.Dispose();
                                }
                            }
                            else
                            {
                                EncNowDialog.DialogResult = true;
                            }
                            EncNow.EncryptProgress.SetPercent(0, true);
                            EncNow.EncryptProgress.Refresh();
                            EncNow.EncryptProgressTB.Text = "0%"; //畫面強制重新刷新
                            EncNowDialog.Close();
                        };

                        EncNow.EncryptProgress.SetPercent(0, true);  // 插入時先清 0，主要是解決上次成功壓縮100%、接著壓檔出錯、再壓、就會出現 100% 的 bug!!
                        EncNow.EncryptProgressTB.Text = "0%";

                        EncNowDialog.Buttons = new Button[] { cancelBtn };
                        // Blocks here until the dialog closes, by Cancel or by EncryptFinish or
                        // EncryptFailed calling CloseEncryptNowDialog.
                        EncNowDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Sets s_SourcePath from a folder picker, refusing a three-character path such as C:\ just
        /// as EncryptBtnClick does; nothing here starts encryption.
        /// </summary>
        private void SelectFolderBtn_Click(object sender, RoutedEventArgs e) // 選擇資料夾
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false;
            dialog.IsFolderPicker = true;
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (dialog.FileName.Length == 3)
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseSelectFilesFolders);
                    return;
                }
                else if (dialog.FileName != null)
                {
                    s_SourcePath = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Sets s_SourcePath from a single-file picker with no root check; nothing here starts
        /// encryption.
        /// </summary>
        private void SelectFileBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false;
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (dialog.FileName != null)
                {
                    s_SourcePath = dialog.FileName;
                }
            }
        }

        private void EncryptBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Worker body: builds the output path, writes a 7z archive with PPMd compression and the
        /// transformed password into it, then hands off to EncryptFinish; on any exception it
        /// disposes the stream, deletes the partial output and calls EncryptFailed.
        /// </summary>
        private void EncryptThreadFunction()
        {
            string SnResult = string.Empty;
            fs = null;
            try
            {
                // The 7z.dll path is set on every run, on this worker thread, before any
                // compressor is created, so the native library is loaded from the application
                // folder (its x64 or x86 subfolder, matching the process) and not from the search path.
                SharpSevenZipBase.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll"));

                // The string returned by TextEncrypt.MD5Hasher, not the typed password, is the
                // archive password; DecryptThreadFunction makes the same call, so the two must
                // stay in step for archives to open.
                s_PW = TextEncrypt.MD5Hasher(s_PW, 3);

                if (Directory.Exists(s_SourcePath))
                {
                    DirectoryInfo di = new DirectoryInfo(s_SourcePath);
                    try
                    {
                        // Listing the folder tests that it can be read; a failure ends the run
                        // before any output file exists, so nothing needs deleting.
                        FileInfo[] files = di.GetFiles();
                    }
                    catch (Exception e)
                    {
                        EncryptFailed(e.ToString());
                        return;
                    }
                    // Folder output sits beside the folder: D:\Docs becomes D:\Docs.enc, and if
                    // that exists the local time in the form _yyyy-MM-dd_HH-mm-ss is inserted
                    // before .enc so the old file is not overwritten.
                    SnResult = s_SourcePath + ".enc";

                    if (File.Exists(SnResult))
                    {
                        SnResult = s_SourcePath + DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") + ".enc";
                    }
                    // FileMode.Create truncates an existing file, which happens only if the
                    // timestamped name also exists.
                    fs = new FileStream(SnResult, FileMode.Create);
                    SharpSevenZipCompressor compressor = new SharpSevenZipCompressor
                    {
                        CompressionMethod = CompressionMethod.Ppmd,
                        CompressionLevel = CompressionLevel.Normal,
                        CompressionMode = CompressionMode.Create,
                        DirectoryStructure = true,
                        PreserveDirectoryRoot = false,
                        ArchiveFormat = OutArchiveFormat.SevenZip
                    };

                    // Compression reports no progress to this code, so a one-second timer drives
                    // an estimated bar through OnTimedEvent until finish, failure or cancel stops
                    // it.
                    aTimer = new System.Timers.Timer(1000);
                    aTimer.Elapsed += OnTimedEvent;
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;

                    // The tick count restarts at zero for every run and the bar is set to it,
                    // clearing any value left by an earlier run.
                    timerPercent = 0;
                    resetProgressBar();
                    // Overrides the false from the initializer, so the archive entries keep the
                    // source folder's name as their top-level directory.
                    compressor.PreserveDirectoryRoot = true;
                    // Compresses every file under the folder, recursively because of the true
                    // argument, with the password applied; the call blocks this worker until the
                    // archive is written.
                    compressor.CompressDirectory(s_SourcePath, fs, s_PW, "*", true);
                    // The stream is closed before EncryptFinish runs, so the archive is complete
                    // on disk before the user can choose to delete the original.
                    fs.Dispose();

                }
                else if (File.Exists(s_SourcePath))
                {

                    FileInfo fi = new FileInfo(s_SourcePath);
                    // The extension is dropped: D:\a\report.txt becomes D:\a\report.enc, so
                    // report.txt and report.doc in one folder map to the same name and the second
                    // run gets the timestamped form.
                    SnResult = fi.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(s_SourcePath) + ".enc";

                    if (File.Exists(SnResult))
                    {
                        SnResult = fi.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(s_SourcePath) + DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") + ".enc";
                    }

                    fs = new FileStream(SnResult, FileMode.Create);

                    // Only this branch publishes the stream to current_fs, which the Cancel
                    // handler disposes after aborting the thread.
                    current_fs = fs;

                    SharpSevenZipCompressor compressor = new SharpSevenZipCompressor();

                    compressor.CompressionMethod = CompressionMethod.Ppmd;
                    compressor.CompressionLevel = CompressionLevel.Normal;
                    compressor.CompressionMode = CompressionMode.Create;
                    compressor.DirectoryStructure = true;
                    compressor.PreserveDirectoryRoot = false;
                    compressor.ArchiveFormat = OutArchiveFormat.SevenZip;

                    aTimer = new System.Timers.Timer(1000);
                    aTimer.Elapsed += OnTimedEvent;
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;

                    timerPercent = 0;
                    resetProgressBar();

                    //每個檔案都壓密碼
                    //------------------
                    compressor.CompressFilesEncrypted(fs, s_PW, s_SourcePath);
                    // Closed before EncryptFinish, for the same reason as in the folder branch.
                    fs.Dispose();

                    //------------------

                }
                else
                    throw new FileNotFoundException("Source file not found: " + s_SourcePath);
                // Reached only when a branch finished without throwing; a missing source throws
                // FileNotFoundException and takes the failure path.
                EncryptFinish(s_SourcePath);

                AppLog.LogIN("MSG_EncryptionCompleted(" + s_SourcePath + ")");
            }
            catch (SharpSevenZipInvalidFileNamesException er)
            {
                // Both catch blocks do the same cleanup: close the stream so the file can be
                // deleted, remove the partial archive, then report the failure on the UI thread.
                if (fs != null)
                {
                    fs.Dispose();
                }
                if (File.Exists(SnResult))
                {
                    File.Delete(SnResult);
                }

                EncryptFailed(er.ToString());
                AppLog.LogEX("EncrptyFunction Failed", er.ToString());
            }
            catch (Exception e)
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
                if (File.Exists(SnResult))
                {
                    File.Delete(SnResult);
                }

                EncryptFailed(e.ToString());
                AppLog.LogEX("EncrptyFunction Failed", e.ToString());
            }
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke, so the worker waits until the user
        /// dismisses the message. It stops the timer, shows the empty-folder message when the
        /// exception text contains the library's empty-directory wording and the generic failure
        /// message otherwise, zeroes the bar and closes the dialog.
        /// </summary>
        private void EncryptFailed(string exception)
        {
            Dispatcher.Invoke(() =>
            {
                if (aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }

                if (exception.Contains("the specified directory is empty"))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_emptyFolder);
                }
                else
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_EncryptionFailed);
                }

                EncNow.EncryptProgress.SetPercent(0, true);
                EncNow.EncryptProgress.Refresh();
                EncNow.EncryptProgressTB.Text = "0%";

                // CloseEncryptNowDialog raises the main window to Topmost; after a 200 ms pause on
                // the UI thread it is lowered again, so the window comes to the front without
                // staying above other applications.
                CloseEncryptNowDialog();
                Thread.Sleep(200);
                Application.Current.MainWindow.Topmost = false;

                //track
                parameters.Add(EventParameter.Result, Result.Fail);
                // The whole exception text goes into the Reason entry of the failure event.
                parameters.Add(EventParameter.Reason, "Encrypt-" + exception);
                GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
            });
        }

        /// <summary>
        /// Called by the worker after the archive stream is closed. On the UI thread it stops the
        /// timer, fills the bar, hides the progress dialog behind a completion message whose
        /// checkbox asks whether to remove the source, and deletes the folder recursively or the
        /// file when the box is ticked.
        /// </summary>
        private void EncryptFinish(string s_SourcePath)
        {
            Dispatcher.Invoke(() =>
            {
                if (aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }

                EncNow.EncryptProgress.SetPercent(100, false);

                EncNowDialog.Visibility = Visibility.Hidden;
                // Path.GetDirectoryName gives the folder holding the source, D:\a for
                // D:\a\report.txt, and that folder is passed to the message.
                Boolean isRemoveOriginal = MessageDialog.MessageDialogwithCheckBoxOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.MSG_EncryptionCompleted, Win_Elite_App.Resources.Resources.MSG_RemoveOriginalFile, Path.GetDirectoryName(s_SourcePath));
                EncNow.EncryptProgressTB.Text = "100%";
                EncNow.EncryptProgress.Refresh();

                // The Cancel handler checks this flag to choose between aborting the worker and
                // simply closing the dialog.
                EncNow.IsEncryptFinished = true;

                CloseEncryptNowDialog();
                Thread.Sleep(200);
                Application.Current.MainWindow.Topmost = false;

                if (isRemoveOriginal == true)
                {
                    if (Directory.Exists(s_SourcePath))
                    {
                        // The recursive delete removes the whole source tree; it runs only after
                        // the archive is closed and the user ticked the box.
                        Directory.Delete(s_SourcePath, true);
                    }
                    if (File.Exists(s_SourcePath))
                    {
                        File.Delete(s_SourcePath);
                    }
                }

                //track
                parameters.Add(EventParameter.Result, Result.Complete);
                GA4tracker.trackEventAsync(EventName.EncryptResult, ref parameters);
            });
        }

        /// <summary>
        /// Puts the current tick count straight onto the bar and label; both callers set
        /// timerPercent to 0 first, so in practice it clears the display to 0%.
        /// </summary>
        private void resetProgressBar()
        {
            Dispatcher.Invoke(() =>
            {
                EncNow.EncryptProgress.SetPercent(timerPercent, false);

                EncNow.EncryptProgress.Refresh();
                EncNow.EncryptProgressTB.Text = timerPercent + "%";
            });
        }

        /// <summary>
        /// Runs on a timer thread for each tick, so the UI update goes through Dispatcher.Invoke.
        /// The bar shows ticks divided by 30: with one-second ticks, 90 ticks show 3%, and a count
        /// of 45 shows 1.5 on the bar but 1% in the label, since the cast truncates.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            timerPercent = timerPercent + 1;


            // Past 50%, that is from tick 1501 or about 25 minutes in, the interval doubles to two
            // seconds, so the estimate climbs half as fast.
            if ((timerPercent / 30.0) > 50.0) aTimer.Interval = 2000;


            //設定上限為99%，避免轉圈圈超過100%才結束
            if ((timerPercent / 30.0) < 99.0)
            {
                // The display stops changing once the count reaches 2970, which is 99%; ticks keep
                // counting, and only EncryptFinish sets 100%.
                Dispatcher.Invoke(() =>
                {
                    EncNow.EncryptProgress.SetPercent(timerPercent / 30.0, false);
                    EncNow.EncryptProgressTB.Text = ((int)(timerPercent / 30.0)).ToString() + "%";
                });
            }


        }

        /// <summary>
        /// Shows a compressor progress event's PercentDone in the status text, bar and label, going
        /// through Dispatcher.Invoke because such events may be raised off the UI thread.
        /// </summary>
        private void UpdateProgress(object sender, SharpSevenZip.EventArguments.ProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                EncNow.EncryptStatusTB.Text = Win_Elite_App.Resources.Resources.LEncryptProcessing; // 加密進行中
                EncNow.EncryptProgress.SetPercent(e.PercentDone, false); // for Modern UI
                EncNow.EncryptProgressTB.Text = e.PercentDone.ToString() + "%";

                if (e.PercentDone > 99)
                {
                    AppLog.LogEX("Cancel Encrypt Error", "aa");
                }
            });
        }

        /// <summary>
        /// Closes the progress dialog, which ends its ShowDialog call in EncryptBtnClick, and sets
        /// the main window Topmost; both callers clear Topmost again after a short pause.
        /// </summary>
        private void CloseEncryptNowDialog()
        {
            EncNowDialog.Close();
            Application.Current.MainWindow.Topmost = true;
        }


        /// <summary>
        /// Mirrors EncryptBtnClick for decryption: picks one .enc file, asks for the password once,
        /// refuses to run while sync is active, starts DecryptThreadFunction and blocks in the
        /// modal progress dialog.
        /// </summary>
        private void DecryptBtnClick(object sender, RoutedEventArgs e)
        {           
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false;

            // The filter only narrows what the picker lists; the chosen file's extension is not
            // checked afterwards.
            dialog.Filters.Add(new CommonFileDialogFilter("Elite Files", "*.enc"));
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (dialog.FileName != null)
                {
                    s_SourcePath = dialog.FileName;  // 解密的路徑
                    //track
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Decrypt, null, null);
                    AppLog.LogCrash(WhatEvent.Func_Decrypt + "----------Source: " + s_SourcePath + "\r\n");

                    //GA4 track
                    parameters.Add(EventParameter.Value, Value.Decrypt);
                    GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters);

                    // dialog.FileName was just checked to be non-null, so only an empty name
                    // reaches this branch.
                    if (s_SourcePath == String.Empty || s_SourcePath == null || s_SourcePath == "")
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_SelectOneDecryptFile);
                        //track
                        parameters.Add(EventParameter.Result, Result.Fail);
                        parameters.Add(EventParameter.Reason, "Decrypt-" + Win_Elite_App.Resources.Resources.MSG_SelectOneDecryptFile);
                        GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
                    }
                    else
                    {
                        // A false result with an empty password returns silently; a false result
                        // with a password, or any true result, goes on. There is no confirmation
                        // field to compare.
                        Boolean b = MessageDialog.MessageDialogwith1PWStartCancel(Win_Elite_App.Resources.Resources.LdecryptBtn, "/Images/security_png/ic_log_dencryp.png","");

                        if ((b == false) && (global_var.sPWdecryptTask == ""))
                        {
                            return;
                        }

                        // Same sync check as encryption, reading the same registry subkey.
                        if (global_var.bUseSync == true)
                        {
                            RegistryKey isRunning = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Garnovia v3\\Sync");
                            if (isRunning != null)
                            {
                                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_pleaseStopSync);
                                return;
                            }
                        }

                        // Copied before the worker starts, because the worker overwrites s_PW with
                        // its transformed form.
                        s_PW = global_var.sPWdecryptTask;
                        Thread t = new Thread(DecryptThreadFunction);  //開啟解密的執行緒
                        t_current_Decrypt = t;
                        t.Start();

                        DecNowDialog = new ModernDialog
                        {
                            Title = Win_Elite_App.Resources.Resources.LdecryptBtn,
                            Content = DecNow,
                            SizeToContent = SizeToContent.WidthAndHeight
                        };

                        DecNow.IsDecryptFinished = false; // 加密進度百分比清除、避免使用者在同一個程式上按取消加密、再重新加密、進度為0可是要顯示100、導致卡住

                        // Cancel aborts a running worker and clears the per-run extraction state,
                        // the last names and fail flag, so the next run starts fresh; after
                        // DecryptFinish sets IsDecryptFinished it only closes the dialog.
                        var cancelBtn = new Button { Content = Win_Elite_App.Resources.Resources.LCancel, Style = new System.Windows.Style(typeof(Button), FindResource("PawButton") as Style) };
                        cancelBtn.Click += (s, ee) =>
                        {
                            if (!DecNow.IsDecryptFinished)
                            {
                                DecNowDialog.DialogResult = false;
                                if (t_current_Decrypt != null)
                                    if (t_current_Decrypt.IsAlive)
                                    {
                                        try
                                        {
                                            // The decryption worker catches ThreadAbortException
                                            // separately and does nothing in that catch, so an
                                            // aborted extraction is not shown as a failure.
                                            t_current_Decrypt.Abort();
                                            if (current_fs != null)
                                            {
                                                current_fs.Dispose();
                                            }

                                            parameters.Add(EventParameter.Result, Result.Cancel);
                                            GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppLog.LogEX("Cancel Decrypt Error", ex.ToString());
                                            //track
                                            parameters.Add(EventParameter.Result, Result.Fail);
                                            parameters.Add(EventParameter.Reason, "Decrypt-" + ex.ToString());
                                            GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
                                        }
                                    }
                                s_LastExtractedFile = string.Empty;
                                s_LastExtractingFile = string.Empty;
                                b_EX_FailFlag = false;
                                DecNow.DecryptProgress.Value = 0;
                                DecNow.DecryptProgressTB.Text = "0%";
                                timerPercent = 0;
                                if (aTimer != null)
                                {
                                    aTimer.Stop();
                                    aTimer.Dispose();
                                }
                            }
                            else
                            {
                                DecNowDialog.DialogResult = true;
                            }
                            DecNow.DecryptProgress.SetPercent(0, true);
                            DecNow.DecryptProgress.Refresh();
                            DecNow.DecryptProgressTB.Text = "0%"; //畫面強制重新刷新
                            DecNowDialog.Close();
                        };

                        DecNow.DecryptProgress.SetPercent(0, true);  // 插入時先清 0
                        DecNow.DecryptProgressTB.Text = "0%";

                        DecNowDialog.Buttons = new Button[] { cancelBtn };
                        DecNowDialog.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Aborts a running decryption worker without touching the dialog, progress or per-run
        /// state; an exception from the abort is caught and dropped.
        /// </summary>
        private void StopDecryptBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Decrypt != null)
                if (t_current_Decrypt.IsAlive)
                {
                    try
                    {
                        t_current_Decrypt.Abort();
                    }
                    catch
                    {

                    }
                }
        }

        private void DecryptBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Worker body: transforms the password as encryption did, opens the archive with it,
        /// checks it, extracts next to the .enc file while the event handlers track progress and
        /// per-file completion, then reports success or failure on the UI thread.
        /// </summary>
        private void DecryptThreadFunction()
        {

            try
            {
                SharpSevenZipBase.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86", "7z.dll"));
                String s_HoleFolderPath = string.Empty;
                s_PW = TextEncrypt.MD5Hasher(s_PW, 3);

                if (File.Exists(s_SourcePath))
                {
                    FileInfo fi = new FileInfo(s_SourcePath);

                    // Extraction goes into the folder holding the archive: D:\a\Docs.enc extracts
                    // into D:\a.
                    s_HoleFolderPath = fi.DirectoryName;
                    // The extractor is disposed at the end of this block, before DecryptFinish may
                    // delete the archive file.
                    using (SharpSevenZipExtractor extractor = new SharpSevenZipExtractor(s_SourcePath, s_PW))
                    {
                        // Check() tests the archive against the password: a wrong one fails it, and
                        // the run is reported failed below before anything is extracted.
                        if (!extractor.Check())
                        {
                            b_EX_FailFlag = true;
                        }
                        else
                        {
                            // Handlers attach before ExtractArchive so the first FileExtractionStarted
                            // is seen. The failed-file check depends on every start and finish
                            // event being seen.
                            extractor.Extracting += UpdateDecryptProgress;
                            extractor.FileExtractionFinished += CheckFileFinish;
                            extractor.FileExtractionStarted += CheckFileStart;
                            extractor.ExtractionFinished += CheckHoleFinish;

                            // Blocks this worker until extraction ends; ExtractionFinished then
                            // calls CheckHoleFinish to test the last file.
                            extractor.ExtractArchive(s_HoleFolderPath);
                        }
                    }
                }
                else
                    throw new FileNotFoundException("Source file not found: " + s_SourcePath);
                // b_EX_FailFlag is set only by the check and the extractor event handlers above, so
                // it reflects this run only because every exit path resets it to false.
                if (b_EX_FailFlag == true)
                {
                    // tell user the extract fail cause the wrong password
                    DecryptFailed();
                    AppLog.LogCF("DecrptyFunction Failed(Possibly PW error)");
                    //track
                    parameters.Add(EventParameter.Result, Result.Fail);
                    parameters.Add(EventParameter.Reason, "Decrypt-DecrptyFunction Failed(Possibly PW error)");
                    GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
                }
                else
                {
                    // tell user extract hole file successfully!
                    DecryptFinish(s_SourcePath);
                }

                s_LastExtractedFile = string.Empty;
                s_LastExtractingFile = string.Empty;
                b_EX_FailFlag = false;
            
            }
            catch (ThreadAbortException)
            {
            //因為正常來說dispose未完成會有錯誤訊息
            }
            catch (Exception e)
            {
                // Any other exception, such as FileNotFoundException for a missing source or an
                // extractor error, shows the failure message; DecryptFailed also clears the
                // per-run state.
                DecryptFailed();
                AppLog.LogEX("DecrptyFunction", e.ToString());
                //track
                parameters.Add(EventParameter.Result, Result.Fail);
                parameters.Add(EventParameter.Reason, "Decrypt-" + e.ToString());
                GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
            }
        }

        /// <summary>
        /// Runs once when the whole extraction ends: if the last file that started never reported
        /// finishing, the names differ and the run is marked failed. For files A then B, start A,
        /// finish A, start B, finish B leaves both names B and passes; without B's finish they end
        /// as A and B and fail.
        /// </summary>
        private void CheckHoleFinish(object sender, EventArgs e)
        {
            if (!s_LastExtractedFile.Equals(s_LastExtractingFile))
            {
                b_EX_FailFlag = true;
            }

        }

        /// <summary>
        /// Records each finished file's name for the comparisons in CheckFileStart and
        /// CheckHoleFinish.
        /// </summary>
        private void CheckFileFinish(object sender, FileInfoEventArgs e)
        {
            s_LastExtractedFile = e.FileInfo.FileName;
        }
        private void CheckFileStart(object sender, FileInfoEventArgs e)
        {
            // A file that started extracting but never raised FileExtractionFinished leaves the
            // two names unequal when the next file starts. That is taken as a failure, which
            // DecryptThreadFunction reports when the extraction ends. Both names start empty, so
            // the first file always passes this check.
            if (!s_LastExtractedFile.Equals(s_LastExtractingFile))
            {
                b_EX_FailFlag = true;
            }
            s_LastExtractingFile = e.FileInfo.FileName;

        }

        /// <summary>
        /// Shows the failure message, zeroes the bar, closes the dialog and lowers the main window
        /// again, all on the UI thread; the worker waits until the message is dismissed.
        /// </summary>
        private void DecryptFailed()
        {

            Dispatcher.Invoke(() =>
            {

                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_DecryptionFailed);
                DecNow.DecryptProgress.SetPercent(0, true);
                DecNow.DecryptProgress.Refresh();
                DecNow.DecryptProgressTB.Text = "0%";

                CloseDecryptNowDialog();
                Thread.Sleep(200);
                Application.Current.MainWindow.Topmost = false;
            });

            // Reset here as well, because an exception in DecryptThreadFunction skips the reset at
            // its end.
            s_LastExtractedFile = string.Empty;
            s_LastExtractingFile = string.Empty;
            b_EX_FailFlag = false;
            return;

        }


        /// <summary>
        /// On the UI thread it fills the bar, hides the progress dialog behind a completion message
        /// with a remove-original checkbox, closes the dialog and deletes the .enc file when the
        /// box is ticked. Only a file is deleted, since a decryption source is always the archive
        /// file.
        /// </summary>
        private void DecryptFinish(string s_SourcePath)
        {

            Dispatcher.Invoke(() =>
            {
                DecNow.DecryptProgress.SetPercent(100, false);
                DecNow.DecryptProgressTB.Text = "100%";

                DecNowDialog.Visibility = Visibility.Hidden;
                Boolean isRemoveOriginal = MessageDialog.MessageDialogwithCheckBoxOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.MSG_DecryptionCompleted, Win_Elite_App.Resources.Resources.MSG_RemoveOriginalFile, "");

                DecNow.IsDecryptFinished = true;

                CloseDecryptNowDialog();
                Thread.Sleep(200);
                Application.Current.MainWindow.Topmost = false;

                if (isRemoveOriginal == true)
                {
                    if (File.Exists(s_SourcePath))
                    {
                        File.Delete(s_SourcePath);
                    }
                }

                //track
                parameters.Add(EventParameter.Result, Result.Complete);
                GA4tracker.trackEventAsync(EventName.DecryptResult, ref parameters);
            });
        }

        /// <summary>
        /// Handles the extractor's Extracting events raised during ExtractArchive and marshals
        /// PercentDone to the status text, bar and label; unlike encryption, this bar follows the
        /// extractor's reported progress.
        /// </summary>
        private void UpdateDecryptProgress(object sender, SharpSevenZip.EventArguments.ProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                DecNow.DecryptStatusTB.Text = Win_Elite_App.Resources.Resources.LDecryptProcessing; // 解密進行中
                DecNow.DecryptProgress.SetPercent(e.PercentDone, false);
                DecNow.DecryptProgress.Refresh();
                DecNow.DecryptProgressTB.Text = e.PercentDone.ToString() + "%";
            });
        }

        /// <summary>
        /// Same abort and per-run reset as the Cancel button built in DecryptBtnClick, but it does
        /// not close the dialog or touch the timer.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_Decrypt != null)
                if (t_current_Decrypt.IsAlive)
                {
                    try
                    {
                        t_current_Decrypt.Abort();
                        if (current_fs != null)
                        {
                            current_fs.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.LogEX("Cancel Decrypt Error", ex.ToString());
                    }
                }
            s_LastExtractedFile = string.Empty;
            s_LastExtractingFile = string.Empty;
            b_EX_FailFlag = false;
            DecNow.DecryptProgress.Value = 0;
            DecNow.DecryptProgressTB.Text = "0%";

        }

        /// <summary>
        /// Decryption counterpart of CloseEncryptNowDialog; both callers run it inside
        /// Dispatcher.Invoke, so it executes on the UI thread.
        /// </summary>
        private void CloseDecryptNowDialog()
        {
            DecNowDialog.Close();
            Application.Current.MainWindow.Topmost = true;
        }

        /// <summary>
        /// Writes a separator line and the page name to the crash log each time the page loads.
        /// </summary>
        private void SecurityPg_Loaded(object sender, RoutedEventArgs e)
        {
            AppLog.LogCrash("===============================================================================\r\n[SecurityPg]");
        }
    }
}
