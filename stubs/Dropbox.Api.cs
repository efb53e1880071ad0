// A small stand-in for Dropbox.Api (the Dropbox HTTP API client), which no registry here serves,
// written from the program's calls: only the members the program uses. The account's files are
// kept in a local folder named by the appSetting "DropboxFolder" (App.config; environment
// variables are expanded, a relative path is under the program's folder): listing, download,
// upload and shared links work on the files there. Sign-in (OAuth in the browser) is an outside
// service and is not rebuilt: any access token opens the folder. The async members yield before
// they finish, as the client's web calls do.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }
    }

    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            string folder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["DropboxFolder"] ?? "");
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder));
            Users = new global::Dropbox.Api.Users.UsersUserRoutes(root);
            Files = new global::Dropbox.Api.Files.FilesUserRoutes(root);
            Sharing = new global::Dropbox.Api.Sharing.SharingUserRoutes(root);
        }

        public global::Dropbox.Api.Users.UsersUserRoutes Users { get; }
        public global::Dropbox.Api.Files.FilesUserRoutes Files { get; }
        public global::Dropbox.Api.Sharing.SharingUserRoutes Sharing { get; }

        /// <summary>The local path of a Dropbox path ("" is the root, "/a/b" is root\a\b).</summary>
        internal static string LocalPath(string root, string path)
        {
            return Path.Combine(new[] { root }.Concat((path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }
    }
}

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        public string Email { get; set; }
        public string ProfilePhotoUrl { get; set; }
    }

    public class IndividualSpaceAllocation
    {
        public ulong Allocated { get; set; }
    }

    public class TeamSpaceAllocation
    {
        public ulong Allocated { get; set; }
    }

    public class SpaceAllocation
    {
        public bool IsIndividual { get { return AsIndividual != null; } }
        public IndividualSpaceAllocation AsIndividual { get; set; }
        public bool IsTeam { get { return AsTeam != null; } }
        public TeamSpaceAllocation AsTeam { get; set; }
    }

    public class SpaceUsage
    {
        public SpaceAllocation Allocation { get; set; }
    }

    public class UsersUserRoutes
    {
        private readonly string root;

        internal UsersUserRoutes(string root)
        {
            this.root = root;
        }

        /// <summary>The account is the folder: its path stands for the e-mail, and it has no photo.</summary>
        public async Task<FullAccount> GetCurrentAccountAsync()
        {
            await Task.Yield();
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException(root);
            return new FullAccount { Email = root };
        }

        /// <summary>The space allocated to the account is the size of the drive holding the folder.</summary>
        public async Task<SpaceUsage> GetSpaceUsageAsync()
        {
            await Task.Yield();
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
            return new SpaceUsage
            {
                Allocation = new SpaceAllocation { AsIndividual = new IndividualSpaceAllocation { Allocated = (ulong)drive.TotalSize } }
            };
        }
    }
}

namespace Dropbox.Api.Files
{
    public class Metadata
    {
        public string Name { get; set; }
        public string PathDisplay { get; set; }
        public virtual bool IsFile { get { return false; } }
        public virtual bool IsFolder { get { return false; } }
        public FileMetadata AsFile { get { return this as FileMetadata; } }
    }

    public class FolderMetadata : Metadata
    {
        public override bool IsFolder { get { return true; } }
    }

    public class FileMetadata : Metadata
    {
        public override bool IsFile { get { return true; } }
        public ulong Size { get; set; }
        public DateTime ClientModified { get; set; }
        public string Rev { get; set; }
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; set; }
        public bool HasMore { get; set; }
        public string Cursor { get; set; }
    }

    public interface IDownloadResponse<T>
    {
        T Response { get; }
        Task<Stream> GetContentAsStreamAsync();
    }

    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class FilesUserRoutes
    {
        /// <summary>Entries a listing returns at most at once; the rest follow with the cursor.</summary>
        private const int PageSize = 2000;
        private readonly string root;

        internal FilesUserRoutes(string root)
        {
            this.root = root;
        }

        public async Task<ListFolderResult> ListFolderAsync(string path)
        {
            await Task.Yield();
            return List(path, 0);
        }

        /// <summary>The cursor is "offset|path" of the next page.</summary>
        public async Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            await Task.Yield();
            int bar = cursor.IndexOf('|');
            return List(cursor.Substring(bar + 1), int.Parse(cursor.Substring(0, bar)));
        }

        public async Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            await Task.Yield();
            FileInfo file = new FileInfo(DropboxClient.LocalPath(root, path));
            return new DownloadResponse(file, ToMetadata(file));
        }

        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null)
        {
            await Task.Yield();
            FileInfo file = new FileInfo(DropboxClient.LocalPath(root, path));
            file.Directory.Create();
            using (FileStream stream = file.Create())
            {
                await body.CopyToAsync(stream);
            }
            file.Refresh();
            return ToMetadata(file);
        }

        private ListFolderResult List(string path, int offset)
        {
            DirectoryInfo dir = new DirectoryInfo(DropboxClient.LocalPath(root, path));
            List<FileSystemInfo> all = dir.GetDirectories().OrderBy(d => d.Name).Cast<FileSystemInfo>()
                .Concat(dir.GetFiles().OrderBy(f => f.Name)).ToList();
            List<Metadata> entries = all.Skip(offset).Take(PageSize)
                .Select(e => e is FileInfo ? ToMetadata((FileInfo)e) : (Metadata)new FolderMetadata { Name = e.Name, PathDisplay = DropboxPath(e) })
                .ToList();
            bool hasMore = offset + PageSize < all.Count;
            return new ListFolderResult { Entries = entries, HasMore = hasMore, Cursor = hasMore ? (offset + PageSize) + "|" + path : null };
        }

        private FileMetadata ToMetadata(FileInfo file)
        {
            return new FileMetadata
            {
                Name = file.Name,
                PathDisplay = DropboxPath(file),
                Size = (ulong)file.Length,
                ClientModified = file.LastWriteTime,
                Rev = file.LastWriteTimeUtc.Ticks.ToString("x"),
            };
        }

        private string DropboxPath(FileSystemInfo info)
        {
            return "/" + info.FullName.Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        private class DownloadResponse : IDownloadResponse<FileMetadata>
        {
            private readonly FileInfo file;

            public DownloadResponse(FileInfo file, FileMetadata metadata)
            {
                this.file = file;
                Response = metadata;
            }

            public FileMetadata Response { get; }

            public async Task<Stream> GetContentAsStreamAsync()
            {
                await Task.Yield();
                return file.OpenRead();
            }
        }
    }
}

namespace Dropbox.Api.Sharing
{
    public class SharedLinkMetadata
    {
        public string Url { get; set; }
    }

    public class SharingUserRoutes
    {
        private readonly string root;

        internal SharingUserRoutes(string root)
        {
            this.root = root;
        }

        /// <summary>A link to the file or folder itself (a file: URI).</summary>
        public async Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(string path)
        {
            await Task.Yield();
            return new SharedLinkMetadata { Url = new Uri(DropboxClient.LocalPath(root, path)).AbsoluteUri };
        }
    }
}
