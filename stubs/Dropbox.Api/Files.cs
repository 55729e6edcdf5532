// Stand-in for Dropbox.Api's files routes: listing, upload, download, delete, folders, metadata and
// thumbnails over the account's folder on this machine (see DropboxClient.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public class Metadata
    {
        public string Name { get; internal set; }
        public string PathLower { get; internal set; }
        public bool IsFile => this is FileMetadata;
        public bool IsFolder => this is FolderMetadata;
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FolderMetadata : Metadata
    {
    }

    public class FileMetadata : Metadata
    {
        public string Id { get; internal set; }
        public DateTime ServerModified { get; internal set; }
        public ulong Size { get; internal set; }
        public MediaInfo MediaInfo { get; internal set; }
    }

    public class MediaInfo
    {
        internal MediaInfo(MediaMetadata value)
        {
            Value = value;
        }

        /// <summary>
        /// This stub always returns the object itself. In Dropbox.Api, AsMetadata is null when the
        /// media info is still pending.
        /// </summary>
        public MediaInfo AsMetadata => this;
        public MediaMetadata Value { get; }
    }

    public class MediaMetadata
    {
        public bool IsPhoto { get; internal set; }
        public bool IsVideo { get; internal set; }
    }

    public class ListFolderArg
    {
        public ListFolderArg(string path, bool includeMediaInfo = false)
        {
            Path = path;
            IncludeMediaInfo = includeMediaInfo;
        }

        public string Path { get; }
        public bool IncludeMediaInfo { get; }
    }

    public class ListFolderContinueArg
    {
        public ListFolderContinueArg(string cursor)
        {
            Cursor = cursor;
        }

        public string Cursor { get; }
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; internal set; }
        public bool HasMore { get; internal set; }
        public string Cursor { get; internal set; }
    }

    public class CommitInfo
    {
        public CommitInfo(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class CreateFolderArg
    {
        public CreateFolderArg(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class CreateFolderResult
    {
        public FolderMetadata Metadata { get; internal set; }
    }

    public class GetMetadataArg
    {
        public GetMetadataArg(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public abstract class PathOrLink
    {
        public sealed class Path : PathOrLink
        {
            public Path(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }
    }

    public class ThumbnailFormat
    {
        public sealed class Jpeg : ThumbnailFormat
        {
            public static readonly Jpeg Instance = new Jpeg();
        }
    }

    public class ThumbnailSize
    {
        public sealed class W480h320 : ThumbnailSize
        {
            public static readonly W480h320 Instance = new W480h320();
        }
    }

    public class ThumbnailMode
    {
        public sealed class Strict : ThumbnailMode
        {
            public static readonly Strict Instance = new Strict();
        }
    }

    public class DownloadError
    {
        public bool IsPath { get; internal set; }
    }

    public class GetMetadataError
    {
    }

    public class UploadError
    {
    }

    public class ThumbnailV2Error
    {
    }

    public class FilesUserRoutes
    {
        private const int PageSize = 100;
        private readonly Account _account;

        internal FilesUserRoutes(Account account)
        {
            _account = account;
        }

        public Task<ListFolderResult> ListFolderAsync(ListFolderArg arg)
        {
            return Task.FromResult(List(arg.Path, arg.IncludeMediaInfo, 0));
        }

        /// <summary>
        /// The cursor holds the offset of the next page, the media info flag and the folder's path.
        /// </summary>
        public Task<ListFolderResult> ListFolderContinueAsync(ListFolderContinueArg arg)
        {
            var parts = arg.Cursor.Split(new[] {'|'}, 3);
            return Task.FromResult(List(parts[2], bool.Parse(parts[1]), int.Parse(parts[0])));
        }

        public async Task<FileMetadata> UploadAsync(CommitInfo commitInfo, Stream body, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null)
        {
            var target = _account.Local(commitInfo.Path);
            var temp = Path.GetTempFileName();
            try
            {
                using (var output = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken?.ThrowIfCancellationRequested();
                        await output.WriteAsync(buffer, 0, read);
                        if (body.CanSeek && body.Length > 0)
                            progress?.Report((int) (100 * body.Position / body.Length));
                    }
                }

                // Only the account's quota is checked here. Dropbox also refuses a single upload
                // over 150 MB, which this stub accepts.
                if (_account.Used + (ulong) new FileInfo(temp).Length > _account.Quota)
                    throw new ApiException<UploadError>(new UploadError(), "path/insufficient_space/");

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An existing file at the path is overwritten. Dropbox.Api's default add mode
                // without autorename instead fails with a path conflict.
                File.Copy(temp, target, true);
            }
            finally
            {
                File.Delete(temp);
            }

            return (FileMetadata) _account.GetMetadata(target, false);
        }

        public Task<DownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var local = _account.Local(path);
            if (!File.Exists(local))
                throw Account.NotFound(new DownloadError {IsPath = true}, path);
            return Task.FromResult(new DownloadResponse<FileMetadata>((FileMetadata) _account.GetMetadata(local, false), local));
        }

        public Task<Metadata> DeleteAsync(string path)
        {
            var local = _account.Local(path);
            var metadata = _account.GetMetadata(local, false) ?? throw Account.NotFound(new GetMetadataError(), path);
            if (metadata.IsFile)
                File.Delete(local);
            else
                Directory.Delete(local, true);
            return Task.FromResult(metadata);
        }

        public Task<CreateFolderResult> CreateFolderV2Async(CreateFolderArg arg)
        {
            var local = _account.Local(arg.Path);
            Directory.CreateDirectory(local);
            return Task.FromResult(new CreateFolderResult {Metadata = (FolderMetadata) _account.GetMetadata(local, false)});
        }

        public Task<Metadata> GetMetadataAsync(GetMetadataArg arg)
        {
            return GetMetadataAsync(arg.Path);
        }

        public Task<Metadata> GetMetadataAsync(string path, bool includeMediaInfo = false)
        {
            return Task.FromResult(_account.GetMetadata(_account.Local(path), includeMediaInfo)
                                   ?? throw Account.NotFound(new GetMetadataError(), path));
        }

        /// <summary>
        /// The thumbnail of an image is the image itself, whatever format, size and mode are asked.
        /// </summary>
        public Task<DownloadResponse<FileMetadata>> GetThumbnailV2Async(PathOrLink resource, ThumbnailFormat format,
            ThumbnailSize size, ThumbnailMode mode)
        {
            // Only a path resource is handled, so a link fails this cast. Dropbox.Api also accepts
            // shared links here.
            var path = ((PathOrLink.Path) resource).Value;
            var local = _account.Local(path);
            if (!File.Exists(local))
                throw Account.NotFound(new ThumbnailV2Error(), path);
            if (!Account.IsPhoto(local))
                throw new ApiException<ThumbnailV2Error>(new ThumbnailV2Error(), "path/unsupported_extension/");
            return Task.FromResult(new DownloadResponse<FileMetadata>((FileMetadata) _account.GetMetadata(local, false), local));
        }

        private ListFolderResult List(string path, bool includeMediaInfo, int offset)
        {
            var local = _account.Local(path);
            if (!Directory.Exists(local))
                throw Account.NotFound(new GetMetadataError(), path);

            var entries = Directory.EnumerateFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal).ToList();
            var hasMore = entries.Count > offset + PageSize;
            return new ListFolderResult
            {
                Entries = entries.Skip(offset).Take(PageSize).Select(e => _account.GetMetadata(e, includeMediaInfo)).ToList(),
                HasMore = hasMore,
                Cursor = (offset + PageSize) + "|" + includeMediaInfo + "|" + path
            };
        }
    }
}
