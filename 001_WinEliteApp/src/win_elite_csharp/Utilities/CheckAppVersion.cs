/*
 * Downloads an XML list of software versions and compares the program's listed version with the
 * entry assembly's version. If the local version is older, it offers to open a support page chosen
 * by the Language setting in Setting.ini. When IsBackgroundCall is false, connection problems and
 * an up-to-date result are reported in message boxes. Failures are always logged, and the running
 * version is sent as an event through Gtracker.
 */
using System;
using System.Windows;
using System.Net;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Reflection;

namespace win_elite_csharp.Utilities
{
    public class CheckAppVersion
    {
        public static RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");
        public static GoogleTracker Gtracker;
        public static void CheckEliteVersion(bool IsBackgroundCall = true)
        {
            try
            {
                HttpWebRequest Hwr = (HttpWebRequest)WebRequest.Create("http://www.vendor.example/files/software/ini.xml");
                // A timeout throws and is handled by the catch below, like any other network
                // error.
                Hwr.Timeout = 1000 * 10;
                Hwr.ReadWriteTimeout = 1000 * 10;
                WebResponse Wr = Hwr.GetResponse();
                HttpWebResponse resp = (HttpWebResponse)Wr;

                // Any status other than 200 ends the check and shows the connection message only
                // on user-started checks.
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    if (!IsBackgroundCall)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseCheckInternetConnection"), "Drive Elite", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    return;
                }

                StreamReader StremR = null;
                string Resulted = string.Empty;

                StremR = new StreamReader(Wr.GetResponseStream());
                Resulted = StremR.ReadToEnd();

                XmlDocument Doc = new XmlDocument();
                // With a null resolver, external DTDs and entities named in the downloaded file
                // are not fetched.
                Doc.XmlResolver = null;
                Doc.LoadXml(Resulted);

                // Finds the software element whose text is the program's name; its next sibling
                // holds the version. If either node is missing, a null dereference throws and the
                // catch handles it.
                XmlNode Node1 = Doc.SelectSingleNode("//transcend//software[text()='JetFlashElite']");
                XmlNode Node2 = Node1.NextSibling;
                string ver = Node2.InnerText;


                Assembly Ex = System.Reflection.Assembly.GetEntryAssembly();
                AssemblyName Name = Ex.GetName();
                Version CurrentVersion = Name.Version;

                //GoogleTracker
                Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
                Gtracker.trackEventAsync(Category.ExeVersion, CurrentVersion.ToString());

                Version Version = new Version(ver.Insert(3, ".").Insert(2, ".").Insert(1, "."));

                // The update prompt appears on background calls too; only the "latest version"
                // message is limited to user-started checks.
                if (CurrentVersion.CompareTo(Version) < 0)
                {

                    MessageBoxResult Dr = MessageBox.Show((string)Application.Current.FindResource("MSG_HaveNewVersion"), "Drive Elite", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

                    if (Dr == MessageBoxResult.Yes)
                        LaunchCurrentWeb();
                }

                else
                {
                    if (!IsBackgroundCall)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("MSG_HaveLatestVersion"), "Drive Elite", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception e1)
            {
                if (!IsBackgroundCall)
                {
                    MessageBox.Show((string)Application.Current.FindResource("MSG_PleaseCheckInternetConnection"), "Drive Elite", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                // Every failure is logged, whether or not a message box was shown.
                AppLog.LogEX("CheckVersionError", e1.ToString());
            }
        }

        /// <summary>
        /// Case is ignored, so "DE" opens the German page. The codes "zh-CHS" and "zh-cht" must
        /// match whole. "NULL", an empty value and any unlisted code open the same page as "en".
        /// </summary>
        public static void LaunchCurrentWeb()
        {
            string IniLang = RwIni.ReadValue("Setting", "Language");
            if((IniLang != "NULL") && (IniLang != ""))
            {
                if (IniLang.Equals("de", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://de.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("el", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://gr.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("en", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://www.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("es", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://es.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("fr", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://fr.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("it", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://it.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("ja", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://jp.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("ko", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://kr.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("pt", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://pt.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("ru", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://ru.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("tr", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://tr.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("zh-CHS", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://cn.vendor.example/Support/Software-1/");

                else if (IniLang.Equals("zh-cht", StringComparison.InvariantCultureIgnoreCase))
                    Process.Start("http://tw.vendor.example/Support/Software-1/");

                else
                    Process.Start("http://www.vendor.example/Support/Software-1/");

            }
            else
            {
                Process.Start("http://www.vendor.example/Support/Software-1/");
            }

        }
    }
}
