/*
 * Shows the application's major.minor version and offers buttons to close the window, run a
 * version check, and open a statement text file and an EULA PDF. Both files are expected in the
 * application's base directory, and failures to open them are silently ignored.
 */
using System;
using System.Diagnostics;
using System.Windows;
using win_elite_csharp.Utilities;

namespace win_elite_csharp
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : Window
    {
        public string statementText = string.Empty;
        public string EULAText = string.Empty;

        public AboutWindow()
        {
            InitializeComponent();

            // The paths are only built here, not checked for existence; a missing file surfaces
            // later as a swallowed exception in the click handlers.
            statementText = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StatementText-EliteWinV3.txt");
            EULAText = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EULA.pdf");
            VersionTB.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e) 
        {
            this.Close();
        }

        private void CheckVersionBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckAppVersion.CheckEliteVersion(false);
        }

        private void LicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from starting the file is swallowed, so a failed click does nothing
            // visible.
            try
            {
                Process.Start(statementText);
            }
            catch
            {
                // Process could not be started.
            }
        }

        private void EULABtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(EULAText);
            }
            catch
            {
                // Process could not be started.
            }
        }
    }
}
