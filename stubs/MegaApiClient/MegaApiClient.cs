// Stand-in for the MegaApiClient package and the Mega server behind it: each account is a folder
// named by its login under MEGA_STUB_ROOT (default: <temp>/mega-stub), its password is the text of
// <login>.password beside it, deleted nodes go to <login>.trash, and every call works on the real
// files in that folder.
// MEGA_STUB_QUOTA sets the space of an account in bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CG.Web.MegaApiClient
{
    public enum NodeType
    {
        File,
        Directory,
        Root
    }

    public enum FileAttributeType
    {
        Thumbnail,
        Preview,
        Video
    }

    public class FileAttribute
    {
        internal FileAttribute(FileAttributeType type)
        {
            Type = type;
        }

        public FileAttributeType Type { get; }
    }

    public class Node
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public NodeType Type { get; internal set; }
        public string ParentId { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public IList<FileAttribute> FileAttributes { get; internal set; }
        internal string LocalPath { get; set; }
    }

    public interface IAccountInformation
    {
        long TotalQuota { get; }
        long UsedQuota { get; }
    }

    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }

    public class MegaApiClient
    {
        private static readonly string[] Photos = {".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp"};
        private static readonly string[] Videos = {".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".3gp", ".webm"};

        private string _folder;

        private static string Root => Environment.GetEnvironmentVariable("MEGA_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "mega-stub");

        private static long Quota => long.Parse(Environment.GetEnvironmentVariable("MEGA_STUB_QUOTA") ?? "21474836480");

        private string Folder => _folder ?? throw new NotSupportedException("Not logged in");

        public void Login(string email, string password)
        {
            var folder = Path.Combine(Root, email ?? string.Empty);
            var passwordFile = folder + ".password";
            if (string.IsNullOrEmpty(email) || !Directory.Exists(folder) || !File.Exists(passwordFile)
                || File.ReadAllText(passwordFile).Trim() != password)
                throw new ApiException("API response: ResourceNotExists");
            _folder = folder;
        }

        public void Logout()
        {
            _folder = null;
        }

        /// <summary>
        /// The Root node, then every folder and file below it; ids are made from the relative path.
        /// </summary>
        public IEnumerable<Node> GetNodes()
        {
            // Only the Root node and what lies under it are returned. MegaApiClient also returns
            // the Inbox and Trash nodes, so nodes deleted with moveToTrash never appear here.
            var nodes = new List<Node> {ToNode(Folder, NodeType.Root)};
            nodes.AddRange(Directory.EnumerateDirectories(Folder, "*", SearchOption.AllDirectories).Select(d => ToNode(d, NodeType.Directory)));
            nodes.AddRange(Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories).Select(f => ToNode(f, NodeType.File)));
            return nodes;
        }

        public Task<IEnumerable<Node>> GetNodesAsync()
        {
            return Task.FromResult(GetNodes());
        }

        public Task DeleteAsync(Node node, bool moveToTrash = true)
        {
            if (moveToTrash)
                Directory.Move(node.LocalPath, Path.Combine(Directory.CreateDirectory(Folder + ".trash").FullName, Guid.NewGuid().ToString("N") + "-" + node.Name));
            else if (node.Type == NodeType.File)
                File.Delete(node.LocalPath);
            else
                Directory.Delete(node.LocalPath, true);
            return Task.CompletedTask;
        }

        public async Task<Stream> DownloadAsync(Node node, IProgress<double> progress)
        {
            var result = new MemoryStream();
            using (var input = File.OpenRead(node.LocalPath))
                await Copy(input, result, progress);
            result.Position = 0;
            return result;
        }

        public async Task<Node> UploadAsync(Stream stream, string name, Node parent, IProgress<double> progress)
        {
            var temp = Path.GetTempFileName();
            try
            {
                using (var output = File.Create(temp))
                    await Copy(stream, output, progress);
                if (Used() + new FileInfo(temp).Length > Quota)
                    throw new ApiException("API response: QuotaExceeded");

                var target = Path.Combine(parent.LocalPath, name);
                // A file of the same name is overwritten. On Mega an upload always adds a new
                // node, so names can repeat within a folder.
                File.Copy(temp, target, true);
                return ToNode(target, NodeType.File);
            }
            finally
            {
                File.Delete(temp);
            }
        }

        public Task<Node> CreateFolderAsync(string name, Node parent)
        {
            var folder = Path.Combine(parent.LocalPath, name);
            Directory.CreateDirectory(folder);
            return Task.FromResult(ToNode(folder, NodeType.Directory));
        }

        /// <summary>
        /// An image's thumbnail and preview are the image itself.
        /// </summary>
        public Task<Stream> DownloadFileAttributeAsync(Node node, FileAttributeType fileAttributeType)
        {
            if (node?.FileAttributes?.Any(a => a.Type == fileAttributeType) != true)
                throw new ArgumentNullException(nameof(node), "The node has no " + fileAttributeType);
            return Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(node.LocalPath)));
        }

        public Task<Uri> GetDownloadLinkAsync(Node node)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            // This stub gives a file URI of the stored file. MegaApiClient instead gives a public
            // Mega link that carries the file's key.
            return Task.FromResult(new Uri(node.LocalPath));
        }

        public Task<IAccountInformation> GetAccountInformationAsync()
        {
            return Task.FromResult<IAccountInformation>(new AccountInformation {UsedQuota = Used(), TotalQuota = Quota});
        }

        private long Used()
        {
            return new DirectoryInfo(Folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        private static async Task Copy(Stream input, Stream output, IProgress<double> progress)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await output.WriteAsync(buffer, 0, read);
                if (input.CanSeek && input.Length > 0)
                    progress?.Report(100.0 * input.Position / input.Length);
            }
        }

        private Node ToNode(string path, NodeType type)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var attributes = new List<FileAttribute>();
            if (type == NodeType.File && Photos.Contains(extension))
                attributes.AddRange(new[] {new FileAttribute(FileAttributeType.Thumbnail), new FileAttribute(FileAttributeType.Preview)});
            if (type == NodeType.File && Videos.Contains(extension))
                attributes.Add(new FileAttribute(FileAttributeType.Video));

            return new Node
            {
                Id = Id(path),
                Name = type == NodeType.Root ? null : Path.GetFileName(path),
                Type = type,
                ParentId = type == NodeType.Root ? null : Id(Path.GetDirectoryName(path)),
                CreationDate = type == NodeType.File ? File.GetLastWriteTime(path) : Directory.GetLastWriteTime(path),
                FileAttributes = type == NodeType.File ? attributes : null,
                LocalPath = path
            };
        }

        private string Id(string path)
        {
            var relative = path.Substring(Folder.Length).Trim('/');
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(relative)), 0, 6).Replace('/', '_').Replace('+', '-');
        }

        private class AccountInformation : IAccountInformation
        {
            public long TotalQuota { get; set; }
            public long UsedQuota { get; set; }
        }
    }
}
