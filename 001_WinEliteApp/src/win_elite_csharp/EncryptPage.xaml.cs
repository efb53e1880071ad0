using win_elite_csharp;
using Microsoft.WindowsAPICodePack.Dialogs;//File selector
using SevenZip;//7Zip
using System;
using System.IO;
using System.Windows.Controls;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using System.Timers;
using System.Windows.Threading;
using System.Threading;

namespace win_elite_csharp
{
    /// <summary>
    /// Interaction logic for EncryptPage.xaml
    /// </summary>

    // This class use for encrypt the data in the computer.
    // It will compress folder or file into single .enc file.
    public partial class EncryptPg : System.Windows.Controls.Page
    {
        //Declare value
        public string s_SourcePath = string.Empty;

        public string AppName = "GarnoVia";
        public string s_PW = string.Empty;
        public Thread t_current_encrypt;

        public FileSystemWatcher sourceWatcher; //Watch whether source file got change while operating
        public FileSystemWatcher destWatcher; //Watch whether destination file got change while operating

        private FileStream current_fs;

        //Timer for 7z.dll, because during encrypt or decrypt of it don't include timer, it will have a bigger one in some conditions
        private static System.Timers.Timer aTimer;
        private int timerPercent;

        private FileStream fs;

        public static win_elite_csharp.GoogleTracker Gtracker;

        //Page Constructor
        public EncryptPg(MainWindow mainWindow)
        {
            InitializeComponent();
            
            Gtracker = new win_elite_csharp.GoogleTracker("YOUR_TRACKING_ID");
        }
        //If pressed the 'Stop' button,
        //the page will call this event hander to cancel the encrypt.
        private void StopEncryptBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_encrypt != null)
            {
                if (t_current_encrypt.IsAlive == true)
                {
                    try
                    {
                        t_current_encrypt.Abort();
                    }
                    catch { }
                }
            }
        }

        //When select folders, it will use to choose folder/file
        private void SelectFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false; //Disable multiselection
            dialog.IsFolderPicker = true;

            //Show the dialog
            CommonFileDialogResult result = dialog.ShowDialog();

            if (result != CommonFileDialogResult.Ok)
                return; // user cancelled;

            //Show selected file directory into source folder textbox
            if (dialog.FileName.Length == 3)
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_PleaseSelectFilesFolders"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            if (dialog.FileName != null)
                SourceTB.Text = dialog.FileName;
        }

        private void SelectFileBtn_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.Multiselect = false; //Disable multiselection

            //Show the dialog
            CommonFileDialogResult result = dialog.ShowDialog();

            if (result != CommonFileDialogResult.Ok)
                return; // user cancelled;

            //Show selected file directory into source folder textbox
            if (dialog.FileName != null)
                SourceTB.Text = dialog.FileName;
        }

        //Encrypt Button once pressed
        private void EncryptBtn_Click(object sender, RoutedEventArgs e)
        {
            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_Encrypt, null, null);

            //Check whether the source is not empty
            if (SourceTB.Text == string.Empty || SourceTB.Text == null || SourceTB.Text == "")
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_PleaseSelectFilesFolders"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            //Check whether key box is not empty
            if (PWBox.Password.Equals(""))
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_PasswordCannotBeBlank"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            //Check whether confirm box is not empty
            if (ConfirmPWBox.Password.Equals(""))
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_ConfirmCannotBeBlank"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            //Check whether key box and confirm box is same
            if (!PWBox.Password.Equals(ConfirmPWBox.Password))
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_PasswordDoesNotMatch"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            //Check any sync process is running
            RegistryKey rk = null;
            rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\Sync");
            if (rk != null)
            {
                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_pleaseStopSync"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            //Check the folder is contain file and reject the empty folder
            try
            {
                long filesize = Directory.GetFiles(@SourceTB.Text, "*", SearchOption.AllDirectories).Sum(t => (new System.IO.FileInfo(t).Length));
                if (filesize == 0)
                {
                    System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_emptyFolder"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
            }
            catch (Exception ex) { }


            //After checking all the requirments above, encrypting process will start and swap the page 
            EncryptPanel.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Visible;
            ProgressBlock.Visibility = Visibility.Visible;

            //*Important* Causion for PW and SourcePath, it will use for the encryptthread function

            s_PW = PWBox.Password;
            s_SourcePath = SourceTB.Text;

            Thread t = new Thread(EncryptThreadFunction);
            t_current_encrypt = t;
            t.Start();
            
        }

        //The real encrypt process is within this thread function
        private void EncryptThreadFunction()
        {
            String DestinationPath = "";

            fs = null;

            try
            {
                //Set 7zip library
                string ZipDllPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll");

                SevenZip.SevenZipBase.SetLibraryPath(ZipDllPath);

                s_PW = TextEncrypt.MD5Hasher(s_PW, 3); //Hash 3 times and set to current password

                //Use the compress mode to choose encrypt a folder or file
                if (System.IO.Directory.Exists(s_SourcePath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(s_SourcePath);

                    //If unable to retrieve, throw the exception
                    try
                    {
                        FileInfo[] files = dirInfo.GetFiles();
                    }
                    catch (Exception ex)
                    {
                        EncryptFailed(ex.ToString());
                        return;
                    }

                    DestinationPath = s_SourcePath + ".enc";

                    //If destination file is already existed, change it to date time append for not overwrite
                    if (File.Exists(DestinationPath) == true)
                    {
                        DestinationPath = s_SourcePath + DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") + ".enc";
                    }

                    fs = new FileStream(DestinationPath, FileMode.Create); //Open output file

                    SevenZipCompressor compressor = new SevenZipCompressor();
                    {
                        compressor.CompressionMethod = CompressionMethod.Ppmd;
                        compressor.CompressionLevel = CompressionLevel.Normal;
                        compressor.CompressionMode = CompressionMode.Create;
                        compressor.DirectoryStructure = true;
                        compressor.PreserveDirectoryRoot = false;
                        compressor.ArchiveFormat = OutArchiveFormat.Zip;
                        // AES-256 rather than the legacy zip cipher; extraction reads either.
                        compressor.ZipEncryptionMethod = ZipEncryptionMethod.Aes256;
                    };

                    System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_StayThisPage"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    //Set Timer
                    aTimer = new System.Timers.Timer(1000);
                    aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;
                    timerPercent = 0;
                    resetProgressBar();
                                     
                    compressor.PreserveDirectoryRoot = true;
                    compressor.CompressDirectory(@s_SourcePath, fs, true, s_PW);
                    fs.Dispose();
                }

                //Check if the source is a file
                else if (System.IO.File.Exists(s_SourcePath))
                {
                    FileInfo fiInfo = new FileInfo(s_SourcePath);

                    DestinationPath = fiInfo.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(s_SourcePath) + ".enc";

                    //If destination file is already existed, change it to date time append for not overwrite
                    if (File.Exists(DestinationPath) == true)
                    {
                        DestinationPath = fiInfo.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(s_SourcePath) + DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") + ".enc";
                    }

                    fs = new FileStream(DestinationPath, FileMode.Create); //Open output file
                    current_fs = fs;

                    SevenZipCompressor compressor = new SevenZipCompressor();
                    {
                        compressor.CompressionMethod = CompressionMethod.Ppmd;
                        compressor.CompressionLevel = CompressionLevel.Normal;
                        compressor.CompressionMode = CompressionMode.Create;
                        compressor.DirectoryStructure = true;
                        compressor.PreserveDirectoryRoot = false;
                        compressor.ArchiveFormat = OutArchiveFormat.Zip;
                        // AES-256 rather than the legacy zip cipher; extraction reads either.
                        compressor.ZipEncryptionMethod = ZipEncryptionMethod.Aes256;
                    };

                    System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_StayThisPage"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    //Set Timer
                    aTimer = new System.Timers.Timer(1000);
                    aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;
                    timerPercent = 0;
                    resetProgressBar();
                    
                    compressor.CompressFilesEncrypted(fs, s_PW, new[] { s_SourcePath }); //Let 7zip encrypt the current file with pw entered
                    fs.Dispose();
                }

                EncryptFinish();
                AppLog.LogIN("MSG_EncryptionCompleted(" + s_SourcePath + ")");

            }
            catch (SevenZipInvalidFileNamesException ex)
            {
                if (fs != null)
                    fs.Dispose();
                if (!string.IsNullOrEmpty(DestinationPath))
                    File.Delete(DestinationPath);
                EncryptFailed(ex.ToString());
                AppLog.LogEX("EncrptyFunction Failed", ex.ToString());
            }
            // Catch any other exception
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Dispose();
                if (!string.IsNullOrEmpty(DestinationPath))
                    File.Delete(DestinationPath);
                EncryptFailed(ex.ToString());
                AppLog.LogEX("EncrptyFunction Failed", ex.ToString());
            }
        }

        private void EncryptFailed(String exception)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }
                
                if (exception.Contains("the specified directory is empty"))
                {
                    System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_emptyFolder"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_EncryptionFailed"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }

                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Collapsed;
                ButtonPanel.Visibility = Visibility.Collapsed;
                EncryptPanel.Visibility = Visibility.Visible;

                ProgressBlock.Visibility = Visibility.Hidden;
                EncryptProgress.SetPercent(0, true);

                EncryptProgress.Refresh();
            }));
        }

        private void EncryptFinish()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }

				EncryptProgress.SetPercent(100, false);
				

                System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_EncryptionCompleted"), AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Collapsed;
                ButtonPanel.Visibility = Visibility.Collapsed;
                EncryptPanel.Visibility = Visibility.Visible;

                ProgressBlock.Visibility = Visibility.Hidden;

                EncryptProgress.Refresh();
            }));
        }

        private void resetProgressBar()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                EncryptProgress.SetPercent(timerPercent, false);
            }));
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            timerPercent += 1;
            if (timerPercent/30 > 50)
            {
                aTimer.Interval = 2000;
            }
            if (timerPercent/30 < 99)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    EncryptProgress.SetPercent(timerPercent / 30, false);
                }));
            }
        }

        //This event hander use for check the percentage and update it into progress bar (move)
        //Because using 7ziip, after few use, it will throw and exception on this :
        // System.AccessViolationException: Attempted to read or write protected memory.This is often an indication that other memory is corrupt.
        // at SevenZip.Compression.LZMA.Encoder.SetStreams (System.IO.Stream inStream, System.IO.Stream outStream)
        private void UpdateProgress(Object sender, ProgressEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                EncryptProgress.SetPercent(e.PercentDone, false);
                EncryptProgress.Refresh();

                if (e.PercentDone > 99)
                {
                    AppLog.LogEX("Cancel Encrypt Error", "aa");
                }
            }));
        }

        //Upon the operation, if pressed the cancel button, the background operation will be cancelled.
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_encrypt != null)
            {
                if (t_current_encrypt.IsAlive == true)
                {
                    try
                    {
                        if ((t_current_encrypt.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.SuspendRequested)) != 0)
                        {
                            t_current_encrypt.Resume();
                        }
                        t_current_encrypt.Abort();
                        if (current_fs != null)
                        {
                            current_fs.Dispose();
                        }
                    }
                    catch (Exception ex) { AppLog.LogEX("Cancel Encrypt Error", ex.ToString()); }
                }
            }

            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Collapsed;
            EncryptPanel.Visibility = Visibility.Visible;

            ProgressBlock.Visibility = Visibility.Hidden;
            EncryptProgress.Value = 0;
            timerPercent = 0;

            if (aTimer != null)
            {
                aTimer.Stop();
                aTimer.Dispose();
            }
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_encrypt != null)
            {
                try
                {
                    t_current_encrypt.Resume();
                }
                catch (Exception ex) { AppLog.LogEX("Resume Encrypt Error", ex.ToString()); }
            }

            PauseBtn.Visibility = Visibility.Visible;
            ResumeBtn.Visibility = Visibility.Collapsed;

        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (t_current_encrypt != null)
            {
                try
                {
                    t_current_encrypt.Suspend();
                }
                catch (Exception ex) { AppLog.LogEX("Pasue Encrypt Error", ex.ToString()); }
            }

            PauseBtn.Visibility = Visibility.Collapsed;
            ResumeBtn.Visibility = Visibility.Visible;
        }
    }
}
