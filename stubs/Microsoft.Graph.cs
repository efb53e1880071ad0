// A small stand-in for Microsoft.Graph 4.x (the Microsoft Graph request-builder client; the
// served 4.x needs a Graph.Core version no registry here serves), written from the program's
// calls: only the members the program uses. The account's OneDrive files are kept in a local
// folder named by the appSetting "OneDriveFolder" (App.config; environment variables are
// expanded, a relative path is under the program's folder): items, children (paged), content and
// the "@microsoft.graph.downloadUrl" of each file work on the files there. The download URLs are
// served from that folder by a small HTTP server on 127.0.0.1 (GET, with byte ranges), as the
// real ones are served by another host. An item's Id is its path under the folder with '/'
// between names; "root" is the folder itself. Each request is first handed to the
// authentication provider, as the real client does; sign-in itself is an outside service and
// is not rebuilt.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly AuthenticateRequestAsyncDelegate authenticate;

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticate)
        {
            this.authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return authenticate(request);
        }
    }

    public class ServiceException : Exception
    {
        /// <summary>
        /// Takes only a message, unlike Microsoft.Graph's ServiceException, which is built from an
        /// Error object and carries its code and the HTTP status.
        /// </summary>
        public ServiceException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Microsoft.Graph's Option, which carries a Name and a Value.
    /// </summary>
    public class Option
    {
    }

    /// <summary>
    /// Empty in this stub, unlike Microsoft.Graph's Folder, which carries values such as
    /// ChildCount.
    /// </summary>
    public class Folder
    {
    }

    public class DriveItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Folder Folder { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
        public IDriveItemChildrenCollectionPage Children { get; set; }
    }

    public interface IDriveItemChildrenCollectionPage
    {
        IList<DriveItem> CurrentPage { get; }
        DriveItemChildrenCollectionRequest NextPageRequest { get; }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            string folder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["OneDriveFolder"] ?? "");
            LocalDrive drive = new LocalDrive(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder)), baseUrl, authenticationProvider);
            Drive = new DriveRequestBuilder(drive);
            Me = new UserRequestBuilder { Drive = Drive };
        }

        public DriveRequestBuilder Drive { get; }
        public UserRequestBuilder Me { get; }
    }

    public class UserRequestBuilder
    {
        public DriveRequestBuilder Drive { get; internal set; }
    }

    public class DriveRequestBuilder
    {
        internal DriveRequestBuilder(LocalDrive drive)
        {
            Root = new DriveItemRequestBuilder(drive, "root");
            Items = new DriveItemsCollectionRequestBuilder(drive);
        }

        public DriveItemRequestBuilder Root { get; }
        public DriveItemsCollectionRequestBuilder Items { get; }
    }

    public class DriveItemsCollectionRequestBuilder
    {
        private readonly LocalDrive drive;

        internal DriveItemsCollectionRequestBuilder(LocalDrive drive)
        {
            this.drive = drive;
        }

        public DriveItemRequestBuilder this[string id]
        {
            get { return new DriveItemRequestBuilder(drive, id); }
        }
    }

    public class DriveItemRequestBuilder
    {
        private readonly LocalDrive drive;
        private readonly string id;

        internal DriveItemRequestBuilder(LocalDrive drive, string id)
        {
            this.drive = drive;
            this.id = id;
        }

        public DriveItemContentRequestBuilder Content
        {
            get { return new DriveItemContentRequestBuilder(drive, id); }
        }

        /// <summary>
        /// Ignores options, unlike Microsoft.Graph, where query and header options passed here are
        /// added to the request.
        /// </summary>
        public DriveItemRequest Request(IEnumerable<Option> options = null)
        {
            return new DriveItemRequest(drive, id);
        }
    }

    public class DriveItemRequest
    {
        private readonly LocalDrive drive;
        private readonly string id;
        private string expand = "";

        internal DriveItemRequest(LocalDrive drive, string id)
        {
            this.drive = drive;
            this.id = id;
        }

        /// <summary>With "children" in the expand list, the item comes with its first page of children.</summary>
        public DriveItemRequest Expand(string value)
        {
            // Only stored here and later checked for an entry starting with "children", unlike
            // Microsoft.Graph, which sends the value as the $expand query option.
            expand = value ?? "";
            return this;
        }

        public async Task<DriveItem> GetAsync()
        {
            await drive.Authenticate(id);
            return drive.Item(id, expand.Split(',').Any(e => e.Trim().StartsWith("children")));
        }
    }

    public class DriveItemContentRequestBuilder
    {
        private readonly LocalDrive drive;
        private readonly string id;

        internal DriveItemContentRequestBuilder(LocalDrive drive, string id)
        {
            this.drive = drive;
            this.id = id;
        }

        /// <summary>
        /// Ignores options, unlike Microsoft.Graph, where query and header options passed here are
        /// added to the content request.
        /// </summary>
        public DriveItemContentRequest Request(IEnumerable<Option> options = null)
        {
            return new DriveItemContentRequest(drive, id);
        }
    }

    public class DriveItemContentRequest
    {
        private readonly LocalDrive drive;
        private readonly string id;

        internal DriveItemContentRequest(LocalDrive drive, string id)
        {
            this.drive = drive;
            this.id = id;
        }

        public async Task<Stream> GetAsync()
        {
            // Reads the file straight from the local folder and never sends the request handed to
            // the authentication provider, unlike Microsoft.Graph, which sends it to the service.
            await drive.Authenticate(id + "/content");
            string path = drive.LocalPath(id);
            if (!System.IO.File.Exists(path))
                throw new ServiceException("itemNotFound: " + id);
            return System.IO.File.OpenRead(path);
        }
    }

    public class DriveItemChildrenCollectionRequest
    {
        private readonly LocalDrive drive;
        private readonly string id;
        private readonly int offset;

        internal DriveItemChildrenCollectionRequest(LocalDrive drive, string id, int offset)
        {
            this.drive = drive;
            this.id = id;
            this.offset = offset;
        }

        public async Task<IDriveItemChildrenCollectionPage> GetAsync()
        {
            // Pages are built from the local folder and hold at most 200 entries, with folders
            // first and then files, each sorted by name. NextPageRequest is null on the last page.
            await drive.Authenticate(id + "/children");
            return drive.Children(id, offset);
        }
    }

    internal class DriveItemChildrenCollectionPage : IDriveItemChildrenCollectionPage
    {
        public IList<DriveItem> CurrentPage { get; set; }
        public DriveItemChildrenCollectionRequest NextPageRequest { get; set; }
    }

    /// <summary>The folder that holds the account's files.</summary>
    internal class LocalDrive
    {
        private const int PageSize = 200;
        private static readonly object serverLock = new object();
        private static string serverUrl;
        private readonly string root;
        private readonly string baseUrl;
        private readonly IAuthenticationProvider authenticationProvider;

        public LocalDrive(string root, string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            this.root = root;
            this.baseUrl = baseUrl;
            this.authenticationProvider = authenticationProvider;
        }

        public Task Authenticate(string id)
        {
            return authenticationProvider.AuthenticateRequestAsync(new HttpRequestMessage(HttpMethod.Get, baseUrl + "/me/drive/items/" + Uri.EscapeDataString(id)));
        }

        public string LocalPath(string id)
        {
            if (string.Equals(id, "root", StringComparison.OrdinalIgnoreCase))
                return root;
            return Path.Combine(new[] { root }.Concat(id.Split('/')).ToArray());
        }

        public DriveItem Item(string id, bool withChildren)
        {
            string path = LocalPath(id);
            FileSystemInfo info = System.IO.File.Exists(path) ? new FileInfo(path) : (FileSystemInfo)new DirectoryInfo(path);
            if (!info.Exists)
                throw new ServiceException("itemNotFound: " + id);
            DriveItem item = ToItem(info);
            if (withChildren && item.Folder != null)
                item.Children = Children(id, 0);
            return item;
        }

        public IDriveItemChildrenCollectionPage Children(string id, int offset)
        {
            DirectoryInfo dir = new DirectoryInfo(LocalPath(id));
            List<FileSystemInfo> all = dir.GetDirectories().OrderBy(d => d.Name).Cast<FileSystemInfo>()
                .Concat(dir.GetFiles().OrderBy(f => f.Name)).ToList();
            return new DriveItemChildrenCollectionPage
            {
                CurrentPage = all.Skip(offset).Take(PageSize).Select(ToItem).ToList(),
                NextPageRequest = offset + PageSize < all.Count ? new DriveItemChildrenCollectionRequest(this, id, offset + PageSize) : null,
            };
        }

        private DriveItem ToItem(FileSystemInfo info)
        {
            string id = info.FullName.Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            FileInfo file = info as FileInfo;
            DriveItem item = new DriveItem
            {
                Id = id == "" ? "root" : id,
                Name = info.Name,
                Folder = file == null ? new Folder() : null,
                Size = file?.Length,
                LastModifiedDateTime = info.LastWriteTime,
                AdditionalData = new Dictionary<string, object>(),
            };
            if (file != null)
                item.AdditionalData["@microsoft.graph.downloadUrl"] = ServerUrl() + string.Join("/", id.Split('/').Select(Uri.EscapeDataString));
            return item;
        }

        /// <summary>Starts the download server once, on a free port of 127.0.0.1.</summary>
        private string ServerUrl()
        {
            lock (serverLock)
            {
                if (serverUrl == null)
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    serverUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                    string folder = root;
                    Task.Run(async () =>
                    {
                        while (true)
                        {
                            TcpClient client = await listener.AcceptTcpClientAsync();
                            _ = Task.Run(() => Serve(client, folder));
                        }
                    });
                }
                return serverUrl;
            }
        }

        /// <summary>Answers one GET: 200 with the file, 206 with the asked range ("Range: bytes=a-b"), or 404.</summary>
        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
            {
                StreamReader reader = new StreamReader(net, Encoding.ASCII);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                long from = 0, to = -1;
                bool ranged = false;
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                    if (line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] range = line.Substring("Range: bytes=".Length).Split('-');
                        from = long.Parse(range[0]);
                        to = range[1] == "" ? -1 : long.Parse(range[1]);
                        ranged = true;
                    }
                }
                string relative = requestLine.Length > 1 ? Uri.UnescapeDataString(requestLine[1].TrimStart('/')) : "";
                string path = Path.Combine(new[] { folder }.Concat(relative.Split('/')).ToArray());
                byte[] head;
                if (requestLine[0] != "GET" || relative == "" || !System.IO.File.Exists(path))
                {
                    head = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    net.Write(head, 0, head.Length);
                    return;
                }
                using (FileStream file = System.IO.File.OpenRead(path))
                {
                    if (to < 0 || to >= file.Length)
                        to = file.Length - 1;
                    long length = Math.Max(0, to - from + 1);
                    head = Encoding.ASCII.GetBytes((ranged ? "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + from + "-" + to + "/" + file.Length + "\r\n" : "HTTP/1.1 200 OK\r\n")
                        + "Content-Length: " + length + "\r\nConnection: close\r\n\r\n");
                    net.Write(head, 0, head.Length);
                    file.Position = from;
                    byte[] buffer = new byte[81920];
                    while (length > 0)
                    {
                        int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read <= 0)
                            break;
                        net.Write(buffer, 0, read);
                        length -= read;
                    }
                }
            }
        }
    }
}
