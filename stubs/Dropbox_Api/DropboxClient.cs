// Stand-in for the Dropbox API client (Dropbox.Api is not served by the package registry).
// Only what the updater's getFilesFromCloud calls. The account is the local folder named by the
// environment variable DROPBOX_ROOT: a cloud path /a/b is the file DROPBOX_ROOT/a/b.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public class DropboxClient
    {
        public DropboxClient(string accessToken)
        {
            Files = new FileRoutes();
        }

        public FileRoutes Files { get; }
    }

    public class FileRoutes
    {
        static string localPath(string path)
        {
            string root = Environment.GetEnvironmentVariable("DROPBOX_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new DirectoryNotFoundException("Dropbox folder not found: DROPBOX_ROOT=" + root);
            return Path.Combine(root, path.TrimStart('/'));
        }

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive, bool includeMediaInfo,
            bool? includeDeleted, bool? includeSharedMembers, bool? includeMountedFolders, uint? limit,
            object sharedLink, object propertyGroups, bool? includeNonDownloadableFiles)
        {
            string folder = localPath(path);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Path not found: " + path);

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Returns every entry in one result and ignores limit and the other flags; the real
            // client pages results through Cursor and HasMore.
            var entries = Directory.GetDirectories(folder, "*", option).Select(d => new Metadata(path, folder, d, false))
                .Concat(Directory.GetFiles(folder, "*", option).Select(f => new Metadata(path, folder, f, true)));
            return Task.FromResult(new ListFolderResult { Entries = entries.ToList() });
        }

        public Task<DownloadResponse> DownloadAsync(string path, string rev)
        {
            string file = localPath(path);
            if (!File.Exists(file))
                throw new FileNotFoundException("Path not found: " + path);
            return Task.FromResult(new DownloadResponse(file, new Metadata(path, file, file, true)));
        }
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; set; }
    }

    public class Metadata
    {
        internal Metadata(string cloudFolder, string localFolder, string localPath, bool isFile)
        {
            string relative = localPath.Substring(localFolder.Length).Replace(Path.DirectorySeparatorChar, '/').TrimStart('/');
            IsFile = isFile;
            Name = Path.GetFileName(localPath);
            PathLower = (cloudFolder.TrimEnd('/') + "/" + relative).TrimEnd('/').ToLower();
            if (!isFile)
                return;
            Size = new FileInfo(localPath).Length;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(localPath))
                ContentHash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        public bool IsFile { get; }
        public Metadata AsFile => this;
        public string Name { get; }
        public string PathLower { get; }
        public long Size { get; }
        public string ContentHash { get; }
    }

    public class DownloadResponse
    {
        readonly string file;

        internal DownloadResponse(string file, Metadata response)
        {
            this.file = file;
            Response = response;
        }

        public Metadata Response { get; }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(file));
        }
    }
}
