// Stand-in for the Dropbox.Api package and the Dropbox server behind it: each account is a folder
// named by its access token under DROPBOX_STUB_ROOT (default: <temp>/dropbox-stub), and every call
// works on the real files in that folder. DROPBOX_STUB_QUOTA sets the space of an account in bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }
        public HttpClient LongPollHttpClient { get; set; }
        public int MaxRetriesOnError { get; set; }
    }

    public class DropboxClient
    {
        /// <summary>
        /// The config is ignored in this stub, so no HttpClient, timeout or retry setting takes
        /// effect. Dropbox.Api, by contrast, sends its requests through the configured HttpClient
        /// and retries failed ones up to MaxRetriesOnError times.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            var account = new Account(oauth2AccessToken);
            Users = new Users.UsersUserRoutes(account);
            Files = new Files.FilesUserRoutes(account);
            Sharing = new Sharing.SharingUserRoutes(account);
        }

        public Users.UsersUserRoutes Users { get; }
        public Files.FilesUserRoutes Files { get; }
        public Sharing.SharingUserRoutes Sharing { get; }
    }

    public class AuthException : Exception
    {
        public AuthException(string message) : base(message)
        {
        }
    }

    public class StructuredException<TError> : Exception
    {
        public StructuredException(TError errorResponse, string message) : base(message)
        {
            ErrorResponse = errorResponse;
        }

        public TError ErrorResponse { get; }
    }

    public class ApiException<TError> : StructuredException<TError>
    {
        public ApiException(TError errorResponse, string message) : base(errorResponse, message)
        {
        }
    }

    public class DownloadResponse<TResponse>
    {
        private readonly string _localPath;

        internal DownloadResponse(TResponse response, string localPath)
        {
            Response = response;
            _localPath = localPath;
        }

        public TResponse Response { get; }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(_localPath));
        }
    }

    public enum OAuthResponseType
    {
        Code
    }

    public class OAuth2Response
    {
        public string AccessToken { get; internal set; }
    }

    /// <summary>
    /// The sign-in page is not rebuilt: the authorisation approves at once the account whose token
    /// DROPBOX_STUB_OAUTH_TOKEN names and redirects with it as the code.
    /// </summary>
    public static class DropboxOAuth2Helper
    {
        /// <summary>
        /// This stub ignores responseType and clientId. Dropbox.Api instead returns a URI to the
        /// Dropbox authorisation page that carries them, and redirects only after the user
        /// approves.
        /// </summary>
        public static Uri GetAuthorizeUri(OAuthResponseType responseType, string clientId, string redirectUri, string state)
        {
            var code = Uri.EscapeDataString(Environment.GetEnvironmentVariable("DROPBOX_STUB_OAUTH_TOKEN") ?? string.Empty);
            return new Uri(redirectUri + "?code=" + code + "&state=" + state);
        }

        /// <summary>
        /// The code is handed back as the access token without any request, and appKey, appSecret
        /// and redirectUri are ignored. Dropbox.Api instead exchanges the code at the Dropbox token
        /// endpoint and fails when the code or the app credentials are wrong.
        /// </summary>
        public static Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string appSecret, string redirectUri)
        {
            return Task.FromResult(new OAuth2Response {AccessToken = code});
        }
    }

    /// <summary>
    /// One account's folder; resolves Dropbox paths to files and builds their metadata.
    /// </summary>
    internal class Account
    {
        private static readonly string[] Photos = {".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp"};
        private static readonly string[] Videos = {".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".3gp", ".webm"};

        private readonly string _root;
        private readonly string _token;
        private readonly string _folder;

        public Account(string token)
        {
            _token = token ?? string.Empty;
            _root = Environment.GetEnvironmentVariable("DROPBOX_STUB_ROOT") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dropbox-stub");
            _folder = System.IO.Path.Combine(_root, _token);
        }

        /// <summary>
        /// The account's folder; fails with AuthException when the token names none.
        /// </summary>
        public string Folder
        {
            get
            {
                if (_token.Length == 0 || !Directory.Exists(_folder))
                    throw new AuthException("invalid_access_token");
                return _folder;
            }
        }

        public string LinksFile => System.IO.Path.Combine(_root, _token + ".links");

        public ulong Quota => ulong.Parse(Environment.GetEnvironmentVariable("DROPBOX_STUB_QUOTA") ?? "2147483648");

        public ulong Used => (ulong) new DirectoryInfo(Folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

        public static bool IsPhoto(string name) => Photos.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant());

        public static bool IsVideo(string name) => Videos.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant());

        /// <summary>
        /// "" and "/" are the root; each part of the path matches an existing entry without regard
        /// to case, and a part that matches nothing is kept as written.
        /// </summary>
        public string Local(string path)
        {
            var local = Folder;
            foreach (var part in (path ?? string.Empty).Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Directory.Exists(local)
                    ? Directory.EnumerateFileSystemEntries(local).FirstOrDefault(e =>
                        string.Equals(System.IO.Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                local = match ?? System.IO.Path.Combine(local, part);
            }

            return local;
        }

        public string PathLower(string local)
        {
            return "/" + local.Substring(_folder.Length).Trim('/').ToLowerInvariant();
        }

        public static ApiException<TError> NotFound<TError>(TError error, string path)
        {
            return new ApiException<TError>(error, "path/not_found/ " + path);
        }

        public Metadata GetMetadata(string local, bool includeMediaInfo)
        {
            var pathLower = PathLower(local);
            if (Directory.Exists(local))
                return new FolderMetadata {Name = System.IO.Path.GetFileName(local), PathLower = pathLower};
            if (!File.Exists(local))
                return null;

            var info = new FileInfo(local);
            var isMedia = IsPhoto(info.Name) || IsVideo(info.Name);
            return new FileMetadata
            {
                Name = info.Name,
                PathLower = pathLower,
                Id = "id:" + Hash(pathLower),
                ServerModified = info.LastWriteTimeUtc,
                Size = (ulong) info.Length,
                MediaInfo = includeMediaInfo && isMedia
                    ? new MediaInfo(new MediaMetadata {IsPhoto = IsPhoto(info.Name), IsVideo = IsVideo(info.Name)})
                    : null
            };
        }

        public IList<string> ReadLinks()
        {
            return File.Exists(LinksFile) ? File.ReadAllLines(LinksFile).ToList() : new List<string>();
        }

        public static string Url(string local) => new Uri(local).AbsoluteUri;

        private static string Hash(string text)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text)), 0, 8).Replace("-", string.Empty);
        }
    }
}
