// Stand-in for Dropbox.Api's sharing routes (see DropboxClient.cs): the paths of the created links
// are kept in <token>.links beside the account's folder, and a link's URL opens the stored file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api.Sharing
{
    public class CreateSharedLinkWithSettingsArg
    {
        public CreateSharedLinkWithSettingsArg(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ListSharedLinksArg
    {
        public ListSharedLinksArg(string path = null)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class SharedLinkMetadata
    {
        public string Url { get; internal set; }
        public string PathLower { get; internal set; }
    }

    public class ListSharedLinksResult
    {
        public IList<SharedLinkMetadata> Links { get; internal set; }
    }

    public class SharingUserRoutes
    {
        private readonly Account _account;

        internal SharingUserRoutes(Account account)
        {
            _account = account;
        }

        public Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(CreateSharedLinkWithSettingsArg arg)
        {
            var local = _account.Local(arg.Path);
            if (!File.Exists(local))
                throw Account.NotFound(new GetMetadataError(), arg.Path);

            var pathLower = _account.PathLower(local);
            if (!_account.ReadLinks().Contains(pathLower))
                File.AppendAllLines(_account.LinksFile, new[] {pathLower});
            return Task.FromResult(new SharedLinkMetadata {Url = Account.Url(local), PathLower = pathLower});
        }

        /// <summary>
        /// Lists the kept links of the path, or of the whole account when no path is given.
        /// </summary>
        public Task<ListSharedLinksResult> ListSharedLinksAsync(ListSharedLinksArg arg)
        {
            var pathLower = arg.Path == null ? null : _account.PathLower(_account.Local(arg.Path));
            var links = _account.ReadLinks()
                .Where(link => (pathLower == null || link == pathLower) && File.Exists(_account.Local(link)))
                .Select(link => new SharedLinkMetadata {Url = Account.Url(_account.Local(link)), PathLower = link});
            return Task.FromResult(new ListSharedLinksResult {Links = links.ToList()});
        }
    }
}
