using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// One item of an iCloud Drive folder listing: a file or a folder.
    /// </summary>
    public class iCloudFileItem
    {
        public string name { get; set; }
        public string docwsid { get; set; }
        public string drivewsid { get; set; }
        public string zone { get; set; }
        /// <summary>
        /// "FILE" or "FOLDER"; the lists leave other kinds out.
        /// </summary>
        public string type { get; set; }
        public long lsize { get; set; }
        public Uri uri_ImgUri { get; set; }
    }

    /// <summary>
    /// The signed-in iCloud Drive session: lists folders through the drive web service (its client
    /// carries the sign-in cookies) and finds a document's download address through GetUrlFunc.
    /// </summary>
    public class IcloudDownloader
    {
        public static IcloudDownloader Instance { get; private set; }
        public HttpClient Client { get; private set; }
        public Func<string, string, Task<string>> GetUrlFunc { get; private set; }
        private string driveBaseUrl;
        private string dsid;

        public static void Initialize(HttpClient client, string driveBaseUrl, string dsid, Func<string, string, Task<string>> getUrl)
        {
            Instance = new IcloudDownloader { Client = client, driveBaseUrl = driveBaseUrl, dsid = dsid, GetUrlFunc = getUrl };
        }

        /// <summary>
        /// The items of the folder with this drivewsid. A file's name includes its extension, as
        /// the file is named on disk.
        /// </summary>
        public async Task<List<iCloudFileItem>> GetFolderContents(string drivewsid)
        {
            string body = JsonConvert.SerializeObject(new[] { new { drivewsid = drivewsid, partialData = false } });
            HttpResponseMessage response = await Client.PostAsync(driveBaseUrl + "/retrieveItemDetailsInFolders?dsid=" + dsid, new StringContent(body, Encoding.UTF8, "text/plain"));
            response.EnsureSuccessStatusCode();
            JArray folders = JArray.Parse(await response.Content.ReadAsStringAsync());
            List<iCloudFileItem> items = new List<iCloudFileItem>();
            foreach (JToken item in folders[0]["items"] ?? new JArray())
            {
                string extension = (string)item["extension"];
                items.Add(new iCloudFileItem
                {
                    name = (string)item["name"] + (string.IsNullOrEmpty(extension) ? "" : "." + extension),
                    docwsid = (string)item["docwsid"],
                    drivewsid = (string)item["drivewsid"],
                    zone = (string)item["zone"],
                    type = (string)item["type"],
                    lsize = (long?)item["size"] ?? 0,
                });
            }
            return items;
        }
    }
}
