/*
 * Application settings dialog that reads and writes Setting.ini in the application folder. On
 * construction, CheckStatus copies the saved language, start-at-logon and start-minimized values
 * into the controls. Later control changes write back to the file, switch the UI language through
 * the App object and refresh the main window. Start at logon uses a Windows Task Scheduler task:
 * CreateTask builds it from generated XML and registers it with SCHTASKS, and DeleteTask removes
 * it. The reset button clears the stored cloud-storage tokens and flags, deletes the app's
 * registry subtree and exits the process.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Win32.Interop;
using System.IO;
using win_elite_csharp.Core;
using win_elite_csharp.Core.Owncloud;
using IniReader;
using Google.Apis.Drive.v2;



namespace win_elite_csharp
{
    /// <summary>
    /// SettingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// The settings file next to the executable; every read and write in this window goes
        /// through this single instance.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");

        /// <summary>
        /// Path of the stored Google Drive OAuth token file for the current Windows user, under the
        /// roaming AppData folder; the reset deletes it together with the Dropbox values.
        /// </summary>
        private string GoogleLogonPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Veldetia.Elite.Auth.GoogleDrive",
             "Google.Apis.Auth.OAuth2.Responses.TokenResponse")
            + "-" + System.Environment.UserName;

        public MainWindow _mainWindow;

        public SettingWindow(MainWindow main)
        {
            InitializeComponent();
            // _mainWindow must be set before CheckStatus runs, because changing the language
            // selection there can run ComboBox_SelectionChanged, which calls into the main window.
            this._mainWindow = main;
            CheckStatus();
        }

        public void CheckStatus() {
            // Values are compared case-insensitively, so "TRUE", "True" and "true" all turn a
            // switch on; any other value leaves the control unchanged.
            string langCode = RwIni.ReadValue("Setting", "Language");
            string Startup = RwIni.ReadValue("Setting", "Startup");
            string Mini = RwIni.ReadValue("Setting", "Minimized");

            // The index chosen for each code must match the case numbers in
            // ComboBox_SelectionChanged; an unknown code leaves the selection as it is.
            if (langCode.Equals("en", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 0;
            }
            else if (langCode.Equals("zh-cht", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 1;
            }
            else if (langCode.Equals("de", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 2;
            }
            else if (langCode.Equals("it", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 3;
            }
            else if (langCode.Equals("ja", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 4;
            }
            else if (langCode.Equals("ko", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 5;
            }
            else if (langCode.Equals("pt", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 6;
            }
            else if (langCode.Equals("ru", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 7;
            }
            else if (langCode.Equals("zh-CHS", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 8;
            }
            else if (langCode.Equals("es", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 9;
            }
            else if (langCode.Equals("fr", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 10;
            }
            else if (langCode.Equals("el", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 11;
            }
            else if (langCode.Equals("tr", StringComparison.CurrentCultureIgnoreCase))
            {
                LanguageCB.SelectedIndex = 12;
            }


            // Setting IsChecked here can raise the Checked handler, so a saved TRUE can register
            // the logon task again each time the window opens.
            if (Startup.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
            {
                StartupSwitch.IsChecked = true;
            }

            if (Mini.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
            {
                MinimizeSwitch.IsChecked = true;
            }
            
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the selected index back to a culture code. The default branch, reached for
            // example at index -1 when nothing is selected, falls back to English.
            switch (LanguageCB.SelectedIndex)
            {
                //切換為英文
                case 0:
                    ((App)Application.Current).ChangeLanguage("en");
                    break;
                //切換為繁體中文
                case 1:
                    ((App)Application.Current).ChangeLanguage("zh-cht");
                    break;
                //切換德文
                case 2:
                    ((App)Application.Current).ChangeLanguage("de");
                    break;
                //切換義大利文
                case 3:
                    ((App)Application.Current).ChangeLanguage("it");
                    break;
                //切換日文
                case 4:
                    ((App)Application.Current).ChangeLanguage("ja");
                    break;
                //切換南韓文
                case 5:
                    ((App)Application.Current).ChangeLanguage("ko");
                    break;
                //切換葡萄牙文
                case 6:
                    ((App)Application.Current).ChangeLanguage("pt");
                    break;
                //切換俄文
                case 7:
                    ((App)Application.Current).ChangeLanguage("ru");
                    break;
                //切換簡體中文
                case 8:
                    ((App)Application.Current).ChangeLanguage("zh-CHS");
                    break;
                //切換西班牙文
                case 9:
                    ((App)Application.Current).ChangeLanguage("es");
                    break;
                //切換法文
                case 10:
                    ((App)Application.Current).ChangeLanguage("fr");
                    break;
                //切換希臘文
                case 11:
                    ((App)Application.Current).ChangeLanguage("el");
                    break;
                //切換土耳其文
                case 12:
                    ((App)Application.Current).ChangeLanguage("tr");
                    break;
                default:
                    ((App)Application.Current).ChangeLanguage("en");
                    break;
            }

            //update window data after change language
            _mainWindow.SecurityUIChange();
        }

        private void ShowLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Passes the path of Log.txt in the application folder to Process.Start, which opens
            // it with the program associated with the file.
            System.Diagnostics.Process.Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt"));
        }

        private void CleanAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // The caption is a fixed string, while the message text comes from the current
            // language resources.
            MessageBoxResult r = MessageBox.Show((string)Application.Current.FindResource("MSG_ResetAllSettingsCloseElite"),
                "GarnoVia", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            if (r == MessageBoxResult.Yes)
            {
                try
                {
                    // The Dropbox token and key are blanked rather than removed, and the Language
                    // entry is left untouched.
                    RwIni.WriteValue("Dropbox Token", "Token", "");
                    RwIni.WriteValue("Dropbox Token", "Key", "");

                    // The existence check means a missing Google token file does not raise an
                    // error.
                    if (System.IO.File.Exists(GoogleLogonPath)) {
                        File.Delete(GoogleLogonPath);
                    }

                    RwIni.WriteValue("Setting", "Minimized", "FALSE");
                    RwIni.WriteValue("Setting", "Startup", "FALSE");
                    AppLog.LogIN((string)Application.Current.FindResource("LResetToDefault"));


                    // The false argument turns a missing subtree into a no-op instead of an
                    // exception.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Garnovia v3\", false);

                    // Ends the process at once, so nothing else runs after the reset. If an
                    // exception occurs before this point, the steps already done stay done and the
                    // app keeps running.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Restore Default Fail", ex.ToString());
                }
            }
        }

        private void StartupSwitch_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateTask throws when SCHTASKS reports failure, which skips the write below;
                // the ini therefore records TRUE only after the task has been registered.
                CreateTask();
                RwIni.WriteValue("Setting", "Startup", "TRUE");
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Startup ON error", ex.ToString());
            }

            //clean old data
            try {

                // Removes the app's value from the current user's Run key, which Windows also
                // reads at logon. The false argument ignores a missing value, and a missing Run
                // key ends in the catch, where it is only logged.
                Microsoft.Win32.RegistryKey HKUserkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                HKUserkey.DeleteValue("GarnoVia", false);
                HKUserkey.Close();
                
                
                
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Delete old Startup Setting error", ex.ToString());
            }

        }

        private void StartupSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // DeleteTask does not look at the exit code, so FALSE is written even when there
                // was no task to delete.
                DeleteTask();

                RwIni.WriteValue("Setting", "Startup", "FALSE");
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Startup OFF error", ex.ToString());
            }

            //clean old data
            try
            {

                // The same Run-key cleanup as in the Checked handler, so both switch states leave
                // no Run entry behind.
                Microsoft.Win32.RegistryKey HKUserkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                HKUserkey.DeleteValue("GarnoVia", false);
                HKUserkey.Close();



            }
            catch (Exception ex)
            {
                AppLog.LogEX("Delete old Startup Setting error", ex.ToString());
            }
        }

        private void MinimizeSwitch_Checked(object sender, RoutedEventArgs e)
        {
            // Only stored here; CheckStatus reads it back the next time the window opens.
            RwIni.WriteValue("Setting", "Minimized", "TRUE");
        }

        private void MinimizeSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            RwIni.WriteValue("Setting", "Minimized", "FALSE");
        }

        public void CreateTask()
        {
            System.Diagnostics.Process currentPrg = System.Diagnostics.Process.GetCurrentProcess();
            // Full path of the running executable. It becomes the task command, and its folder
            // becomes both the working directory and the XML location; for example,
            // D:\Tools\app.exe gives D:\Tools\EliteTask.xml.
            string appStartupPath = currentPrg.MainModule.FileName;
            string folderPath = System.IO.Path.GetDirectoryName(appStartupPath);


            String xmlpath = folderPath + "\\EliteTask.xml";

            // Encoding.Unicode writes UTF-16 with a byte-order mark, matching the encoding named
            // in the XML declaration; false overwrites any earlier file.
            StreamWriter writer = new StreamWriter(xmlpath, false, Encoding.Unicode);
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
            writer.WriteLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
            writer.WriteLine("<RegistrationInfo>");
            writer.WriteLine("<Description>This task is for GarnoVia Startup Launch</Description>");
            writer.WriteLine("</RegistrationInfo>");
            writer.WriteLine("<Triggers>");
            writer.WriteLine("<LogonTrigger>");
            writer.WriteLine("<Enabled>true</Enabled>");
            // The logon trigger waits 10 seconds after the user logs on, written as the ISO 8601
            // duration PT10S.
            writer.WriteLine("<Delay>PT10S</Delay>");
            writer.WriteLine("</LogonTrigger>");
            writer.WriteLine("</Triggers>");
            writer.WriteLine("<Principals>");
            writer.WriteLine("<Principal id=\"Author\">");
            // The task runs for the group identified by this SID, at the highest privilege
            // available to it.
            writer.WriteLine("<GroupId>S-1-5-32-545</GroupId>");
            writer.WriteLine("<RunLevel>HighestAvailable</RunLevel>");
            writer.WriteLine("</Principal>");
            writer.WriteLine("</Principals>");
            writer.WriteLine("<Settings>");
            // IgnoreNew: if the task is already running, a new start is dropped rather than queued
            // or run in parallel.
            writer.WriteLine("<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            writer.WriteLine("<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            writer.WriteLine("<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            writer.WriteLine("<AllowHardTerminate>true</AllowHardTerminate>");
            writer.WriteLine("<StartWhenAvailable>true</StartWhenAvailable>");
            writer.WriteLine("<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
            writer.WriteLine("<IdleSettings>");
            writer.WriteLine("<StopOnIdleEnd>false</StopOnIdleEnd>");
            writer.WriteLine("<RestartOnIdle>false</RestartOnIdle>");
            writer.WriteLine("</IdleSettings>");
            writer.WriteLine("<AllowStartOnDemand>true</AllowStartOnDemand>");
            writer.WriteLine("<Enabled>true</Enabled>");
            writer.WriteLine("<Hidden>false</Hidden>");
            writer.WriteLine("<RunOnlyIfIdle>false</RunOnlyIfIdle>");
            writer.WriteLine("<WakeToRun>false</WakeToRun>");
            // PT0S means no execution time limit, so the scheduler does not stop the app after any
            // fixed period.
            writer.WriteLine("<ExecutionTimeLimit>PT0S</ExecutionTimeLimit>");
            writer.WriteLine("<Priority>7</Priority>");
            writer.WriteLine("</Settings>");
            writer.WriteLine("<Actions Context=\"Author\">");
            writer.WriteLine("<Exec>");
            writer.WriteLine("<Command>" + appStartupPath + "</Command>");
            writer.WriteLine("<WorkingDirectory>" + folderPath + "</WorkingDirectory>");
            writer.WriteLine("</Exec>");
            writer.WriteLine("</Actions>");
            writer.WriteLine("</Task>");
            writer.Close();

            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "SCHTASKS.exe";
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            // /F replaces an existing task of the same name, so enabling start-up again overwrites
            // the task instead of failing.
            process.StartInfo.Arguments = "/Create /TN  \"GarnoVia Startup Launch\" /XML \"" + xmlpath + "\" /F";

            process.Start();
            // Waits for SCHTASKS to finish so that the exit code is available; a non-zero code
            // becomes an exception for the caller.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("SCHTASKS /Create exited with code " + process.ExitCode);
            }
        }

        public void DeleteTask()
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "SCHTASKS.exe";
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            // /F suppresses the confirmation prompt that SCHTASKS /Delete would otherwise show.
            process.StartInfo.Arguments = "/Delete /TN  \"GarnoVia Startup Launch\"  /F";

            process.Start();
            // Blocks until SCHTASKS ends; whether the deletion succeeded is not checked.
            process.WaitForExit();
        }

    }
}
