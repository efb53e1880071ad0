// A small stand-in for Google.Apis.Drive.v2 (the Google Drive v2 API client), which no registry
// here serves, written from the program's calls: only the members the program uses. The account's
// files are kept in a local folder named by the appSetting "GoogleDriveFolder" (App.config;
// environment variables are expanded, a relative path is under the program's folder): listing
// ("'ID' in parents" queries, paged) and download (through DriveService.HttpClient, which serves
// the DownloadUrl of each file from that folder) work on the files there. An item's Id is its
// path under the folder with '/' between names; "root" is the folder itself. Sign-in (OAuth in
// the browser) is an outside service and is not rebuilt: the credential is not used.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using File = Google.Apis.Drive.v2.Data.File;

namespace Google.Apis.Drive.v2
{
    public class DriveService
    {
        public static class Scope
        {
            public const string DriveMetadataReadonly = "https://www.googleapis.com/auth/drive.metadata.readonly";
            public const string DriveReadonly = "https://www.googleapis.com/auth/drive.readonly";
        }

        /// <summary>The host of the DownloadUrls; DriveService.HttpClient answers them from the folder.</summary>
        internal const string DownloadBase = "http://127.0.0.1/drive/";

        public DriveService(BaseClientService.Initializer initializer)
        {
            string folder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["GoogleDriveFolder"] ?? "");
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder));
            Files = new FilesResource(root);
            HttpClient = new HttpClient(new FolderHandler(root));
        }

        public FilesResource Files { get; }
        public HttpClient HttpClient { get; }

        internal static string LocalPath(string root, string id)
        {
            if (string.Equals(id, "root", StringComparison.OrdinalIgnoreCase))
                return root;
            return Path.Combine(new[] { root }.Concat(id.Split('/')).ToArray());
        }

        /// <summary>Answers a GET of a DownloadUrl with the file's content, anything else with 404.</summary>
        private class FolderHandler : HttpMessageHandler
        {
            private readonly string root;

            public FolderHandler(string root)
            {
                this.root = root;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string url = request.RequestUri.AbsoluteUri;
                string path = url.StartsWith(DownloadBase) ? LocalPath(root, Uri.UnescapeDataString(url.Substring(DownloadBase.Length))) : null;
                if (path == null || !System.IO.File.Exists(path))
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(System.IO.File.OpenRead(path)), RequestMessage = request });
            }
        }
    }

    public class FilesResource
    {
        private readonly string root;

        internal FilesResource(string root)
        {
            this.root = root;
        }

        public ListRequest List()
        {
            return new ListRequest(root);
        }

        public class ListRequest
        {
            private readonly string root;

            internal ListRequest(string root)
            {
                this.root = root;
            }

            /// <summary>Only "'ID' in parents" is understood (nothing here is ever trashed).</summary>
            public string Q { get; set; }
            public int? MaxResults { get; set; }
            public string PageToken { get; set; }

            public FileList Execute()
            {
                Match match = Regex.Match(Q ?? "", "^'(.*)' in parents");
                string parent = match.Success ? match.Groups[1].Value : "root";
                DirectoryInfo dir = new DirectoryInfo(DriveService.LocalPath(root, parent));
                List<FileSystemInfo> all = dir.GetDirectories().OrderBy(d => d.Name).Cast<FileSystemInfo>()
                    .Concat(dir.GetFiles().OrderBy(f => f.Name)).ToList();
                int offset = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken);
                int max = MaxResults ?? 100;
                return new FileList
                {
                    Items = all.Skip(offset).Take(max).Select(e => ToFile(e, parent)).ToList(),
                    NextPageToken = offset + max < all.Count ? (offset + max).ToString() : null,
                };
            }

            private File ToFile(FileSystemInfo info, string parent)
            {
                string id = info.FullName.Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                FileInfo file = info as FileInfo;
                return new File
                {
                    Id = id,
                    Title = info.Name,
                    MimeType = file == null ? "application/vnd.google-apps.folder" : "application/octet-stream",
                    DownloadUrl = file == null ? null : DriveService.DownloadBase + string.Join("/", id.Split('/').Select(Uri.EscapeDataString)),
                    FileSize = file?.Length,
                    ModifiedDate = info.LastWriteTime,
                    Parents = new List<ParentReference> { new ParentReference { Id = parent } },
                };
            }
        }
    }
}

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string MimeType { get; set; }
        public string DownloadUrl { get; set; }
        public long? FileSize { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public IList<ParentReference> Parents { get; set; }
    }

    public class ParentReference
    {
        public string Id { get; set; }
    }

    public class FileList
    {
        public IList<File> Items { get; set; }
        public string NextPageToken { get; set; }
    }
}
