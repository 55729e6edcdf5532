/*
 * Implements the cloud file store on top of a Dropbox client. A working folder is set in the
 * constructor or by UpdateFolderToWorkWith, with no trailing slash and the empty string for root,
 * and it prefixes the names passed to file operations. Listings follow result cursors page by
 * page. Some Dropbox errors become FileNotFoundException or NotEnoughSpaceException, and others
 * become a null result or a silent return.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Dropbox.Api.Users;

namespace EventQRSender.CloudStorage.FileAPIs
{
    internal class DropboxApi : CloudApi
    {
        private static readonly string RootId = string.Empty; /*"/" but in dropbox API its root path is empty string*/

        /// <summary>
        /// The client comes from the caller and is not disposed here; Logout leaves it untouched.
        /// </summary>
        private readonly DropboxClient _client;
        /// <summary>
        /// UpdateFolderToWorkWith replaces this whole object. Every file operation reads its Id at
        /// call time, so changing the folder redirects all later calls.
        /// </summary>
        private Folder _folder;

        public DropboxApi(DropboxClient client, Folder folder = null)
        {
            _client = client;
            _folder = folder ?? new Folder(string.Empty, RootId, false);
            // Copies into a new Folder so the caller's instance is not changed. A trailing slash
            // is trimmed, so "/photos/" becomes "/photos" and a later join with "/" + name gives a
            // single slash.
            _folder = new Folder(_folder.Name, _folder.Id?.TrimEnd('/'), false);
            if (_folder.Id == null)
            {
                _folder.Id = string.Empty;
            }
        }

        public override void UpdateFolderToWorkWith(Folder folder)
        {
            _folder = folder ?? new Folder(string.Empty, RootId, false); //if null, root path will be used
            _folder = new Folder(_folder.Name, _folder.Id?.TrimEnd('/'), false); //trims '/' at the end of folder
            if (_folder.Id == null)
            {
                _folder.Id = string.Empty; //in dropbox empty string is equal to root path
            }
        }


        public override async Task DeleteAsync(string fileName)
        {
            // Any failure, including a missing file or a network error, is swallowed, so the task
            // completes whether or not the file was removed.
            try
            {
                await _client.Files.DeleteAsync(Path.Combine(_folder.Id, fileName));
            }
            catch
            {
                //ignored
            }
        }

        public override async Task DownloadAsync(string fileName, Stream outputFileStream, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null)
        {
            try
            {
                var response = await _client.Files.DownloadAsync(Path.Combine(_folder.Id, fileName));
                var fileSize = response.Response.Size;
                // Content is copied in 1 MiB chunks.
                var buffer = new byte[1024 * 1024];
                using (var stream = await response.GetContentAsStreamAsync())
                {
                    var readBytes = stream.Read(buffer, 0, buffer.Length);
                    // Progress is the output stream's total length divided by the file size, so it
                    // is right only if the output starts empty. For a 4 MiB file the first chunk
                    // reports 25. A value is reported only when the whole percent changes.
                    ulong currentProgress = 101; //any number bigger than 100
                    // A zero-byte file ends the loop at the first read, so the division by
                    // fileSize never runs.
                    while (readBytes > 0)
                    {
                        outputFileStream.Write(buffer, 0, readBytes);
                        var newProgress = (100 * (ulong)outputFileStream.Length) / fileSize;
                        if (currentProgress != newProgress)
                        {
                            currentProgress = newProgress;
                            progress?.Report((int)newProgress);
                        }
                        readBytes = stream.Read(buffer, 0, buffer.Length);
                    }
                }
            }
            catch (ApiException<DownloadError> e)
            {
                // A path error, such as the file not existing, becomes FileNotFoundException;
                // other download errors propagate unchanged.
                if (e.ErrorResponse.IsPath)
                    throw new FileNotFoundException("File was not found on storage hosting");
                throw;
            }
        }

        public override async Task UploadAsync(Stream fileStream, string fileName, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null)
        {
            // Reports 0 before the transfer and 100 only after it succeeds; any progress in
            // between depends on the client's upload call.
            progress?.Report(0);
            try
            {
                // Joins with "/" directly, so the root folder's empty Id yields "/name".
                var commitInfo = new CommitInfo(_folder.Id + "/" + fileName);
                await _client.Files.UploadAsync(commitInfo, fileStream, progress, cancellationToken);
            }
            catch (StructuredException<UploadError> e)
            {
                // Lack of space is recognised from the error text and raised as
                // NotEnoughSpaceException carrying the original exception; other upload errors are
                // rethrown.
                if (e.Message.Contains("insufficient_space"))
                {
                    throw new NotEnoughSpaceException(e);
                }
                throw;
            }
            progress?.Report(100);
        }

        public override async Task<IEnumerable<Folder>> GetAllFolders()
        {
            // Lists only the root's direct children, not recursively, so nested folders are not
            // returned.
            var response = await _client.Files
                .ListFolderAsync(new ListFolderArg(string.Empty)); //string.Empty for root path

            // The first entry is always the root. Only top-level folders follow it, from every
            // result page.
            var result = new List<Folder>
            {
                new Folder(string.Empty, RootId, true)
            };
            // Each folder's lowercase path becomes its Id, ready to pass to
            // UpdateFolderToWorkWith.
            result.AddRange(response.Entries.Where(a => a.IsFolder).Select(a => new Folder(a.Name, a.PathLower, false)));
            // Each further page is fetched with the previous page's cursor until HasMore is false.
            while (response.HasMore)
            {
                response = await _client.Files.ListFolderContinueAsync(new ListFolderContinueArg(response.Cursor));
                result.AddRange(response.Entries.Where(a => a.IsFolder).Select(a => new Folder(a.Name, a.PathLower, false)));
            }
            return result;
        }

        public override async Task<Folder> CreateFolder(string folderName)
        {
            // Always creates the folder directly under the root, whatever the working folder is;
            // the returned Folder uses the new path as its Id.
            var response = await _client.Files.CreateFolderV2Async(new CreateFolderArg("/" + folderName));
            return new Folder(response.Metadata.Name, response.Metadata.PathLower, false);
        }

        public override async Task<IList<CloudFileMetadata>> GetFiles(bool includeMediaInfo = false)
        {
            var files = new List<CloudFileMetadata>();
            // Only file entries of the working folder are kept; subfolders and their contents are
            // skipped.
            var response = await _client.Files.ListFolderAsync(
                new ListFolderArg(_folder.Id, includeMediaInfo: true));
            // Every page takes ServerModified, as GetFileByName does.
            files.AddRange(response.Entries
                .Where(a => a.IsFile).Select(a => a.AsFile).Select(a => new CloudFileMetadata
                {
                    Name = a.Name,
                    WebPath = a.PathLower,
                    Id = a.Id,
                    Created = a.ServerModified,
                }));
            while (response.HasMore)
            {

                response = await _client.Files.ListFolderContinueAsync(new ListFolderContinueArg(response.Cursor));
                files.AddRange(response.Entries.Where(a => a.IsFile).Select(a => a.AsFile).Select(a => new CloudFileMetadata
                {
                    Name = a.Name,
                    WebPath = a.PathLower,
                    Id = a.Id,
                    Created = a.ServerModified,
                }));
            }

            // Media flags need one extra metadata request per file; files without media info get
            // false for both flags.
            if (includeMediaInfo)
            {
                foreach (var file in files)
                {
                    var info = await GetMediaInfo(file.WebPath);
                    file.IsPhoto = info?.AsMetadata.Value.IsPhoto ?? false;
                    file.IsVideo = info?.AsMetadata.Value.IsVideo ?? false;
                }
            }

            return files;
        }

        public override async Task GetPreview(string fileName, Stream returnStream)
        {
            try
            {
                // Asks for a 480x320 JPEG in strict mode for the named file in the working folder.
                var response = await _client.Files.GetThumbnailV2Async(new PathOrLink.Path(Path.Combine(_folder.Id, fileName)),
                    ThumbnailFormat.Jpeg.Instance, ThumbnailSize.W480h320.Instance, ThumbnailMode.Strict.Instance);
                using (var fileStream = await response.GetContentAsStreamAsync())
                    await fileStream.CopyToAsync(returnStream);
            }
            catch (ApiException<ThumbnailV2Error> e)
            {
                // A file type with no thumbnail returns without writing anything, so the caller's
                // stream stays as it was; other thumbnail errors propagate.
                if (e.Message.Contains("unsupported_extension"))
                {
                    return;
                }
                throw;
            }
        }

        public override async Task<string> CreateSharedLink(string fileName)
        {
            var sharedLink = await _client.Sharing.CreateSharedLinkWithSettingsAsync(new CreateSharedLinkWithSettingsArg(Path.Combine(_folder.Id, fileName)));
            // Null when the call returns no link object.
            return sharedLink?.Url;
        }

        public override async Task<string> GetSharedLink(string fileName)
        {
            var response = await _client.Sharing.ListSharedLinksAsync(new ListSharedLinksArg(path: fileName));
            // Of the links returned, the first whose lowercase path equals the working-folder path
            // joined with the name is used; null when none matches.
            return response.Links.FirstOrDefault(x => x.PathLower == Path.Combine(_folder.Id, fileName))?.Url;
        }

        public override async Task<Tuple<ulong, ulong>> GetSpaceInfo()
        {
            var response = await _client.Users.GetSpaceUsageAsync();
            // The allocation is read as an individual account's quota.
            var allocated = response.Allocation.AsIndividual.Value.Allocated;
            // Returns the pair (used, allocated).
            return new Tuple<ulong, ulong>(response.Used, allocated);
        }

        public override async Task<CloudFileMetadata> GetFileByName(string fileName)
        {
            Metadata metadata;
            try
            {
                // Adding "/" first makes the root's empty Id produce "/name" instead of a bare
                // name.
                var path = _folder.Id + "/";
                metadata = await _client.Files.GetMetadataAsync(
                    arg: new GetMetadataArg(Path.Combine(path, fileName)));
            }
            catch (ApiException<GetMetadataError>)
            {
                // Any metadata error, such as a missing path, is returned as null rather than
                // thrown.
                return null;
            }

            // A folder or deleted entry has no file form, so it also yields null.
            var fileData = metadata?.AsFile;
            if (fileData == null)
                return null;

            return new CloudFileMetadata
            {
                Created = fileData.ServerModified,
                Id = fileData.Id,
                WebPath = fileData.PathLower,
                Name = fileData.Name
            };
        }

        /// <summary>
        /// Nothing to release here, because the client belongs to the caller.
        /// </summary>
        public override void Logout()
        {
            //nothing to do here
        }

        private async Task<MediaInfo> GetMediaInfo(string filePath)
        {
            // Requests metadata with media info included; returns null when the entry is not a
            // file or carries no media info.
            var metadata = await _client.Files.GetMetadataAsync(filePath, true);
            return metadata?.AsFile?.MediaInfo;
        }
    }
}
