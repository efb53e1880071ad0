/*
 * Checks a JSON update server for a newer release of the app and, on request, starts an update by
 * downloading an updater executable and launching it with a package link. AskVersion posts the
 * platform tag, category and UI language to the version endpoint. hasNewVersion compares the
 * returned version with the running assembly's product version and stores the server's file folder
 * in global_var.AWSFileFolder. UpdateTool builds both of its link requests from that folder, so it
 * has to run after a successful hasNewVersion. It clears old update leftovers, asks for links to
 * the updater and the package, downloads the updater next to the given path and runs it with the
 * package URL and checksum. Each server call switches the thread culture to en-US while it
 * serializes and sends.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;



namespace Win_Elite_App
{
    public class AppUpdate
    {
        // The update server's base address and the support page, from App.config (<!-- Update -->).
        public static string UpdateServer = ConfigurationManager.AppSettings["UpdateServer"];
        /// <summary>
        /// UpdateTool opens this in the default browser when either download link comes back empty.
        /// </summary>
        public static string SupportPage = ConfigurationManager.AppSettings["UpdateSupportPage"];

        /// <summary>
        /// JSON body for the generateLink endpoint. Newtonsoft serializes the property names as
        /// written, so these lower-case names are the JSON keys that get sent.
        /// </summary>
        public class AskDLPath_RequestBody
        {
            public string action { get; set; }
            public string path { get; set; }
            public string tag { get; set; }
            public string category { get; set; }
        }

        /// <summary>
        /// Reply from generateLink. Its result holds the download URL and checksum that UpdateTool
        /// passes to the updater.
        /// </summary>
        public class AskDLPath_Response
        {
            public string code { get; set; }
            public DLPathResult result { get; set; }
        }

        public class DLPathResult
        {
            public string url { get; set; }
            public string checksum { get; set; }
        }

        /// <summary>
        /// Body posted to the version endpoint. AskVersion trims lang to the language part of the
        /// culture name, except for culture names containing -TW.
        /// </summary>
        public class AskVer_RequestBody
        {
            public string tag { get; set; }
            public string category { get; set; }
            public string lang { get; set; }
        }

        public class AskVer_Response
        {
            public string code { get; set; }
            public appVerResult result { get; set; }
        }

        /// <summary>
        /// The directory of path becomes global_var.AWSFileFolder. The version may arrive with or
        /// without a leading v.
        /// </summary>
        public class appVerResult
        {
            public string path { get; set; }
            public string version { get; set; }
            public string target { get; set; }
            public string checksum { get; set; }
            public string releasenote { get; set; }
        }

        /// <summary>
        /// Posts to UpdateServer + /v1/api/get/version and returns the parsed reply. If the request
        /// or the parsing throws, it returns null, reports the exception to App Center and writes
        /// the message to the console.
        /// </summary>
        public static AskVer_Response AskVersion()
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;

                wc.Headers.Add(HttpRequestHeader.Host, new Uri(UpdateServer).Authority);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers.Add(HttpRequestHeader.Authorization, "x-galvonia-server");

                string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
                // For example, zh-TW stays zh-TW, en-US becomes en and de-DE becomes de. An
                // invariant culture has an empty Name, which stays empty.
                if (!System.Globalization.CultureInfo.CurrentCulture.Name.Contains("-TW"))
                {
                    lang = lang.Split('-')[0];
                }

                AskVer_RequestBody requestBody = new AskVer_RequestBody()
                {
                    tag = "windows",
                    category = "Elite",
                    lang = lang
                };

                // Only CurrentCulture is saved, and both culture properties are set back to it on
                // either path below.
                var culture = Thread.CurrentThread.CurrentCulture;

                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

                string json = JsonConvert.SerializeObject(requestBody);
                try
                {
                    // UploadString sends a POST by default, with the JSON body encoded as UTF-8
                    // from wc.Encoding.
                    string response = wc.UploadString(UpdateServer + "/v1/api/get/version", json);

                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;

                    return JsonConvert.DeserializeObject<AskVer_Response>(response);
                }
                catch (Exception e)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    Console.WriteLine(e.Message);
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns true whenever the server answered and the comparison ran, whether or not the
        /// release is newer. In that case newToolVersion holds the server version with a leading v
        /// (for example v2.3.1) if it is newer, otherwise -1. False means no network, no reply or
        /// an exception. releaseNote is set to empty only on the no-reply path.
        /// </summary>
        public bool hasNewVersion(string appName, ref string newToolVersion, ref string releaseNote)
        {
            newToolVersion = "-1";
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }
            try
            {
                string serverAppVersion = "";
                AskVer_Response googleSheetResponse = AskVersion();
                if (googleSheetResponse == null) { releaseNote = ""; return false; }
                // A reply whose result is null throws here and lands in the catch below, which
                // returns false.
                serverAppVersion = googleSheetResponse.result.version;
                releaseNote = googleSheetResponse.result.releasenote;
                // Stores the server folder with forward slashes and a trailing slash. For example,
                // a path of builds/win/App.zip gives builds/win/, which UpdateTool puts in front
                // of the file names it asks links for.
                global_var.AWSFileFolder = Path.GetDirectoryName(googleSheetResponse.result.path).Replace("\\", "/") + "/";

                // Turns 2.3.1 into v2.3.1, so Substring(1) below strips exactly one character
                // before comparing.
                if (!serverAppVersion.Contains("v"))
                    serverAppVersion = "v" + serverAppVersion;

                string InstalledVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

                if (serverAppVersion.Length == 0)
                    return false;

                // compareVersion returns 1 only when the server version is strictly greater.
                if (compareVersion(serverAppVersion.Substring(1), InstalledVersion) == 1)
                {
                    newToolVersion = serverAppVersion;
                }
                else
                {
                    newToolVersion = "-1";
                }

                return true;
            }
            catch (Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                return false;
            }
        }

        private int compareVersion(string serverAppVersion, string localAppVersion)
        {
            Console.WriteLine("serverAppVersion: " + serverAppVersion);
            Console.WriteLine("localAppVersion: " + localAppVersion);
            // Identical strings return 0 before any parsing.
            if (String.Compare(serverAppVersion, localAppVersion) == 0)
            {
                return 0;
            }
            string[] serverArr = serverAppVersion.Split('.');
            string[] localArr = localAppVersion.Split('.');

            int serverMajor = Convert.ToInt16(serverArr[0]);
            int localMajor = Convert.ToInt16(localArr[0]);

            int serverMinor = Convert.ToInt16(serverArr[1]);
            int localMinor = Convert.ToInt16(localArr[1]);

            if (serverMajor > localMajor)
            {
                return 1;
            }
            else if (serverMajor < localMajor)
            {
                return -1;
            }
            else
            {
                if (serverMinor > localMinor)
                    return 1;
                else if (serverMinor < localMinor)
                    return -1;
                else
                {
                    if (serverArr.Count() > 2 && localArr.Count() > 2)
                    {
                        int serverPatch = Convert.ToInt16(serverArr[2]);
                        int localPatch = Convert.ToInt16(localArr[2]);

                        if (serverPatch > localPatch)
                            return 1;
                        else if (serverPatch < localPatch)
                            return -1;
                    }
                    // With equal major and minor, a version with a patch part counts as newer than
                    // one without. Server 1.2 against local 1.2.0 gives -1, and server 1.2.0
                    // against local 1.2 gives 1.
                    if (serverArr.Count() == 2 && localArr.Count() > 2)
                    {
                        return -1;
                    }
                    if (serverArr.Count() > 2 && localArr.Count() == 2)
                    {
                        return 1;
                    }
                    return 0;

                }
            }

        }

        /// <summary>
        /// Path is the full path of a file whose folder receives Update.exe; for example,
        /// C:\App\Elite.exe gives C:\App. If either link is empty, the support page opens instead.
        /// If the updater download fails, the method simply returns. The updater is started without
        /// waiting for it to finish.
        /// </summary>
        public static void UpdateTool(string Path)
        {
            DeleteOldUpdateData(Path);


            // A path with no backslash gives -1 here and Substring throws, though
            // DeleteOldUpdateData makes the same cut first and would throw before this.
            int i = Path.LastIndexOf("\\");
            Path = Path.Substring(0, i);

            string AskURL = AskDownloadURL(global_var.AWSFileFolder + "Update.exe");
            DLPathResult res = AskDownloadResponse(global_var.AWSFileFolder + "GarnoVia.zip");

            // Both links are needed: one for the updater itself and one for the package it is told
            // to fetch.
            if (!string.IsNullOrEmpty(AskURL) && !string.IsNullOrEmpty(res.url))
            {
                if (!Download(AskURL, Path + "\\", "Update.exe"))
                    return;
                // Arguments are joined with one space and no quoting, so the updater receives the
                // package URL first and the checksum second.
                Process proc = new Process()
                {
                    StartInfo =
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = Path + "\\Update.exe",
                    Arguments = res.url + " " + res.checksum
                }
                };

                proc.Start();
            }
            else
            {
                Process.Start(SupportPage);
            }
        }

        /// <summary>
        /// Asks generateLink for a download link to the given server path and returns only its URL.
        /// It returns an empty string if the call, the parsing or reading the result throws. It
        /// sends the same request as AskDownloadResponse, which also returns the checksum.
        /// </summary>
        public static string AskDownloadURL(string filePathOnAWS)
        {

            using (WebClient wc = new WebClient())
            {

                wc.Encoding = System.Text.Encoding.UTF8;

                wc.Headers.Add(HttpRequestHeader.Host, new Uri(UpdateServer).Authority);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers.Add(HttpRequestHeader.Authorization, "x-galvonia-server");

                var culture = Thread.CurrentThread.CurrentCulture;

                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

                string path = filePathOnAWS;

                AskDLPath_RequestBody requestBody = new AskDLPath_RequestBody()
                {
                    action = "getObject",
                    path = path,
                    tag = "windows",
                    category = "Elite"
                };

                string json = JsonConvert.SerializeObject(requestBody);
                try
                {
                    string response = wc.UploadString(UpdateServer + "/v1/api/generateLink", json);

                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;

                    AskDLPath_Response res = JsonConvert.DeserializeObject<AskDLPath_Response>(response);
                    return res.result.url;
                }
                catch (Exception e)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    Console.WriteLine(e.Message);
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns the whole result, URL and checksum. On any exception it returns a new
        /// DLPathResult with null fields, which UpdateTool's IsNullOrEmpty check treats as having
        /// no link.
        /// </summary>
        public static DLPathResult AskDownloadResponse(string filePathOnAWS)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;

                wc.Headers.Add(HttpRequestHeader.Host, new Uri(UpdateServer).Authority);
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers.Add(HttpRequestHeader.Authorization, "x-galvonia-server");

                var culture = Thread.CurrentThread.CurrentCulture;

                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

                string path = filePathOnAWS;

                AskDLPath_RequestBody requestBody = new AskDLPath_RequestBody()
                {
                    action = "getObject",
                    path = path,
                    tag = "windows",
                    category = "Elite"
                };

                string json = JsonConvert.SerializeObject(requestBody);
                try
                {
                    string response = wc.UploadString(UpdateServer + "/v1/api/generateLink", json);

                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;

                    AskDLPath_Response res = JsonConvert.DeserializeObject<AskDLPath_Response>(response);
                    return res.result;
                }
                catch (Exception e)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    Console.WriteLine(e.Message);
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;

                    return new DLPathResult();
                }
            }
        }

        /// <summary>
        /// Streams DownloadURL to DownloadPath + filename in 8 KB chunks, overwriting any existing
        /// file. It returns true when the stream ends and false if the URL lacks http or anything
        /// throws. DownloadPath must end with a separator, because the two parts are joined by
        /// plain concatenation.
        /// </summary>
        public static Boolean Download(String DownloadURL, String DownloadPath, string filename = "")
        {
            int Counter = 0, Counter2 = 0;
            Boolean Complete = false;
            String FileURL = DownloadURL;
            int Len = FileURL.Length;
            try
            {
                //下載檔案
                if (!Find_Substring(FileURL, "http"))
                {
                    // Reached only when http is absent in every letter case and position, so https
                    // URLs pass the check above.
                    return false;
                }
                if (filename == "")
                {
                    for (int i = Len; !Complete && (i > 0); i--)
                    {
                        if (FileURL.Substring(i - 1, 1) == "/")
                        {
                            filename = FileURL.Substring(i, Counter);
                            break;
                        }
                        Counter++;
                    }
                }

                System.Net.HttpWebRequest Request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(FileURL);
                System.Net.HttpWebResponse Response = (System.Net.HttpWebResponse)Request.GetResponse();
                long FileSize = Response.ContentLength;
                System.IO.Stream RemoteStream = Response.GetResponseStream();

                byte[] Buffer = new byte[8192];

                System.IO.FileStream LocalFile = new System.IO.FileStream(DownloadPath + filename, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                int ByteSize = 0;
                do
                {
                    ByteSize = RemoteStream.Read(Buffer, 0, Buffer.Length);
                    if (ByteSize > 0)
                    {
                        LocalFile.Write(Buffer, 0, ByteSize);
                        Counter2 += ByteSize;
                    }
                } while (ByteSize > 0);
                LocalFile.Close();
                Response.Close();
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive ordinal containment test. A null source throws.
        /// </summary>
        public static Boolean Find_Substring(String source, String sub)
        {
            if (source.IndexOf(sub, StringComparison.OrdinalIgnoreCase) == -1)
                return false;
            return true;
        }

        /// <summary>
        /// Strips the file name from Path, then deletes the previous Update.exe, the old update
        /// package zip and the update folder beside it, each only if it exists.
        /// </summary>
        private static void DeleteOldUpdateData(string Path)
        {
            int i = Path.LastIndexOf("\\");
            Path = Path.Substring(0, i);



            if (File.Exists(Path + "\\Update.exe"))
            {
                File.Delete(Path + "\\Update.exe");
            }

            if (File.Exists(Path + "\\SSDScopeUpdatePackage.zip"))
            {
                File.Delete(Path + "\\SSDScopeUpdatePackage.zip");
            }

            if (Directory.Exists(Path + "\\SSDScopeUpdateFolder"))
            {
                // Attributes are reset first because a recursive Directory.Delete throws on
                // read-only files.
                ChangeAuthorities(Path + "\\SSDScopeUpdateFolder", FileAttributes.Normal);
                Directory.Delete(Path + "\\SSDScopeUpdateFolder", true);
            }
        }

        /// <summary>
        /// Recursively sets the given attributes on every file and subfolder under destinationPath,
        /// but not on destinationPath itself. A missing folder is ignored.
        /// </summary>
        private static void ChangeAuthorities(string destinationPath, FileAttributes fileAttributes)
        {
            if (Directory.Exists(destinationPath))
            {
                DirectoryInfo NewFolder = new DirectoryInfo(destinationPath);
                foreach (var file in NewFolder.GetFiles())
                {
                    file.Attributes = fileAttributes;
                }

                foreach (var folder in NewFolder.GetDirectories())
                {
                    folder.Attributes = fileAttributes;
                    ChangeAuthorities(folder.FullName, fileAttributes);
                }
            }
        }

    }
}
