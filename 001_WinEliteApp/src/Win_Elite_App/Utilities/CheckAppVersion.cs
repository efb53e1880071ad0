/*
 * Fetches a published version code from a configured URL and compares it with the running
 * assembly's version. When the web version is newer, it offers to open the configured manual page.
 * GetVersionCode returns the code, or "0000" on any failure. CheckEliteVersion turns it into a
 * Version, sends an analytics event with the local version, and shows result dialogs only when it
 * is not a background call.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Shell;
using System.Xml;
using Microsoft.Win32;
using Win_Elite_App.Resources;

namespace Win_Elite_App.Utilities
{
    public class CheckAppVersion
    {
        /// <summary>
        /// Static initializers run once, when the type is first used, so the ini path is fixed from
        /// the base directory at that moment.
        /// </summary>
        public static RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public static GoogleTracker Gtracker;
        // The version file and the manual page, from App.config (<!-- Update -->).
        public static string VersionIniUrl = ConfigurationManager.AppSettings["VersionIniUrl"];
        public static string ManualUrl = ConfigurationManager.AppSettings["ManualUrl"];
        /// <summary>
        /// Each request and each response read is limited to 10000 ms. In the XML, it finds the
        /// software element whose text is 'JetFlashElite' and returns its next sibling's text. If
        /// that element or its sibling is missing, the null access lands in the catch and gives
        /// "0000".
        /// </summary>
        public static string GetVersionCode(bool IsBackgroundCall)
        {
            try
            {
                string VersionCode = string.Empty;
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(VersionIniUrl);
                Request.Timeout = 10000;
                Request.ReadWriteTimeout = 10000;
                WebResponse response = (HttpWebResponse)Request.GetResponse();
                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    string _SVersion = string.Empty;
                    _SVersion = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    XmlDocument XmlDoc = new XmlDocument();
                    // With no resolver, the parser fetches no external DTDs or entities named in
                    // the downloaded text.
                    XmlDoc.XmlResolver = null;
                    XmlDoc.LoadXml(_SVersion);
                    VersionCode = XmlDoc.SelectSingleNode("//galvonia//software[text()='JetFlashElite']").NextSibling.InnerText;
                }
                else
                {
                    if (!IsBackgroundCall)
                        MessageDialog.MessageDialogwithOK(Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_PleaseCheckInternetConnection);

                    VersionCode = "0000";                    
                }
                return VersionCode;
            }
            catch
            {
                if (!IsBackgroundCall)
                    MessageDialog.MessageDialogwithOK(Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_PleaseCheckInternetConnection);
                return "0000";
            }
        }

        /// <summary>
        /// Defaults to a background call, which reports nothing except the newer-version prompt.
        /// </summary>
        public static void CheckEliteVersion(bool IsBackgroundCall = true)
        {
            try
            {
                Version VersionOnWeb = new Version(GetVersionCode(IsBackgroundCall).Insert(3, ".").Insert(2, ".").Insert(1, "."));
                Version VersionOnLocal = Assembly.GetEntryAssembly().GetName().Version;

                Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
                Gtracker.trackEventAsync(Win_Elite_App.Category.ExeVersion, VersionOnLocal.ToString(), null, null);
                if (VersionOnLocal.CompareTo(VersionOnWeb) < 0)//local<web
                {
                     if(MessageDialog.MessageDialogwithYesNo(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_HaveNewVersion))
                     {
                         LaunchCurrentWeb();
                     }
                }
                else
                {
                    if (!IsBackgroundCall && VersionOnWeb != new Version(0, 0, 0, 0))
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_HaveLatestVersion);
                }
            }
            catch (Exception e)
            {
                if (!IsBackgroundCall)
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_PleaseCheckInternetConnection);
                // Every exception is also written to the app log under "CheckVersionError",
                // whether or not a dialog was shown.
                AppLog.LogEX("CheckVersionError", e.ToString());
            }
        }

        /// <summary>
        /// Hands ManualUrl to Process.Start, which opens it with the system's default handler.
        /// </summary>
        public static void LaunchCurrentWeb()
        {
            System.Diagnostics.Process.Start(ManualUrl);
        }
    }
}
