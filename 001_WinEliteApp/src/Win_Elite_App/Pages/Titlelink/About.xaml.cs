using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Win_Elite_App.Resources;
using FirstFloor.ModernUI.Windows.Controls;
using System.Security.AccessControl;
using Win_Elite_App.Pages.Backup;

namespace Win_Elite_App.Pages.Titlelink
{
    /// <summary>
    /// AboutWindow.xaml 的互動邏輯
    /// </summary>
    public partial class About : UserControl
    {
        public string appVersion { get; set; }
        /// <summary>
        /// Holds the last non-empty pair given to the constructor or to isSWNeedUpgrade. It is used
        /// as the fallback when either argument there is empty.
        /// </summary>
        private string webToolBoxVersion = "";
        private string webToolBoxCheckSum = "";
        public string statementText = string.Empty;
        public string EULAText = string.Empty;

        public About(string webToolBoxVersion, string webToolBoxCheckSum)
        {
            InitializeComponent();
            // Both paths are resolved against the application base directory. The files are only
            // opened by the click handlers, which ignore any failure.
            statementText = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StatementText-EliteWin.txt");
            EULAText = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EULA.pdf");
            this.webToolBoxVersion = webToolBoxVersion;
            this.webToolBoxCheckSum = webToolBoxCheckSum;
            AssemblyCopyrightAttribute copyright = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttribute<AssemblyCopyrightAttribute>();

            textblock_copyright.Text = copyright?.Copyright ?? string.Empty;

            // UI Version
            getAppVersion();
            // Asks the update server and compares with the installed version; it also keeps the
            // server's download folder (global_var.AWSFileFolder) that UpdateBtnClick asks for.
            string AWSFW = "-1";
            string releaseNote = "";
            new AppUpdate().hasNewVersion("GarnoVia", ref AWSFW, ref releaseNote);

            // AWSFW keeps "-1" unless hasNewVersion replaces it through ref. Any other value
            // counts as a newer release and is shown without leading 'v' characters, so "v4.4.0"
            // gives "New version 4.4.0 is available."
            if (AWSFW != "-1")
            {
                string fw = AWSFW.TrimStart('v');
                versionSrc.Visibility = Visibility.Collapsed;
                versionText.Visibility = Visibility.Collapsed;
                NewVersionText.Text = "New version " + fw + " is available.";
            }
            else
            {
                NewVersionText.Visibility = Visibility.Collapsed;
                UpdateBtn.Visibility = Visibility.Collapsed;
            }

 
        }
        
        private Version getAppVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;

            appVersion = v.ToString();

            curToolVer = appVersion.Substring(0, appVersion.LastIndexOf('.')); // this checks against AppUpdate AWS JSON

            string text = appVersion.Substring(0, appVersion.LastIndexOf('.'));
            if (int.Parse(text.Substring(text.LastIndexOf('.') + 1)) == 0) // if Build = 0 else remains no change = 4.3.0.7
            {
                text = text.Substring(0, text.LastIndexOf('.'));
            }
            versionText.Text = text;
            return v;

        }

        /// <summary>
        /// Holds the three-part form set by getAppVersion during construction, for example "4.3.0".
        /// </summary>
        string curToolVer = ""; //now is current UI

        /// <summary>
        /// Empty arguments fall back to the stored pair, and non-empty ones replace it. The flag
        /// becomes true only when both values are present and the web version is strictly higher.
        /// For example, web "4.2.9" against current "4.3.0" clears it.
        /// </summary>
        public void isSWNeedUpgrade(string webToolBoxVersion, string webToolBoxCheckSum)
        {
            bool isShow = false;
            if (webToolBoxVersion == "" || webToolBoxCheckSum == "")
            {
                webToolBoxVersion = this.webToolBoxVersion;
                webToolBoxCheckSum = this.webToolBoxCheckSum;
            }
            else
            {
                this.webToolBoxVersion = webToolBoxVersion;
                this.webToolBoxCheckSum = webToolBoxCheckSum;
            }

            if (webToolBoxVersion == "" || webToolBoxCheckSum == "") //still empty after checking at UI, display nothing
            {
                isShow = false;
            }
            else if (curToolVer != webToolBoxVersion) // current UI version is not same
            {
                // The string test above is not enough by itself: "4.3" and "4.3.0" differ as
                // strings but compare equal here, so no reminder is shown.
                if (compareVersionParts(webToolBoxVersion, curToolVer) > 0) //web version is higher, update UI
                {
                    isShow = true;
                }
                else
                {
                    isShow = false;
                }
            }
            else
            {
                isShow = false;
            }

            //UI version might be higher than AWSToolBox JSON version
            if (isShow == true)
            {
                global_var.SWUpgradeReminderIsShow = true;
            }
            else
            {
                global_var.SWUpgradeReminderIsShow = false;
            }
        }

        /// <summary>
        /// Compares the dot-separated numbers from the left and treats missing parts as 0, so
        /// "4.10" is above "4.9". It returns a negative, zero or positive value, and int.Parse
        /// throws on a part that is not numeric.
        /// </summary>
        private static int compareVersionParts(string a, string b)
        {
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? int.Parse(pa[i]) : 0;
                int y = i < pb.Length ? int.Parse(pb[i]) : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        private void StatementLabe_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            // Opens the text file with its associated program and ignores any exception, for
            // example a missing file.
            try
            {
                Process.Start(statementText);
            }
            catch (Exception)
            {

            }



        }

        private void EULABtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the PDF the same way, and any exception is discarded.
            try
            {
                Process.Start(EULAText);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Asks AppUpdate for a download address for Update.exe in the folder held in
        /// global_var.AWSFileFolder. It saves the file as update.exe beside this assembly,
        /// replacing an earlier copy, then starts it and ends this process with its current exit
        /// code.
        /// </summary>
        private void UpdateBtnClick(object sender, RoutedEventArgs e)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string UpdateFile = Path.Combine(path, "update.exe");

            string updateURL = AppUpdate.AskDownloadURL(global_var.AWSFileFolder + "Update.exe");
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(updateURL, UpdateFile);
            }

            Process.Start(UpdateFile);
            Environment.Exit(Environment.ExitCode);
        }
    }
}
