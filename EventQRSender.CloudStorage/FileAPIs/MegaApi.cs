/*
 * Carries out file operations on a logged-in MEGA session, scoped to a working folder that
 * defaults to the account root. Most methods fetch the full node list and pick nodes by id, by
 * name within a parent, or by type. Name lookups, deletes, uploads and file listings stay inside
 * the working folder. Id lookups for download, preview and shared links search the whole account.
 * Folder listing and folder creation work only directly under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CG.Web.MegaApiClient;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.Exceptions;
using Newtonsoft.Json;

namespace EventQRSender.CloudStorage.FileAPIs
{
    internal class MegaApi : CloudApi
    {
        private readonly MegaApiClient _client;
        private readonly string _rootId;

        private Folder _folder;

        public MegaApi(MegaApiClient client, Folder folder = null)
        {
            _client = client;
            // First throws if no root node is returned. This synchronous lookup runs once per
            // instance, and its result is the fallback working folder.
            _rootId = _client.GetNodes().First(a => a.Type == NodeType.Root).Id;
            UpdateFolderToWorkWith(folder);
        }

        public override void UpdateFolderToWorkWith(Folder folder)
        {
            // A null folder, or a folder whose Id is null, falls back to the root with an empty
            // name, so later lookups have a folder id to compare against.
            _folder = folder ?? new Folder(string.Empty, _rootId);

            if (_folder.Id == null)
            {
                _folder = new Folder(string.Empty, _rootId);
            }
        }

        public override async Task DeleteAsync(string fileName)
        {
            var nodes = await _client.GetNodesAsync();
            // Only the first file with that name directly in the working folder is removed. A name
            // that is not found is a silent no-op.
            var nodeToDelete = nodes.FirstOrDefault(f =>
                f.Type == NodeType.File && f.ParentId == _folder.Id && f.Name == fileName);
            if (nodeToDelete != null)
            {
                // The true argument moves the node to the trash.
                await _client.DeleteAsync(nodeToDelete, true);
            }
        }

        public override async Task DownloadAsync(string fileId, Stream outputFileStream, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null)
        {
            var nodes = await _client.GetNodesAsync();
            var nodeToDownload = nodes.FirstOrDefault(f => f.Id == fileId);
            if (nodeToDownload == null)
                throw new FileNotFoundException("File was not found on storage hosting");

            // MEGA reports progress as a double and the cast truncates, so 42.9 is reported as 42.
            // Nothing is reported when no progress was given.
            var decimalProgress = new Progress<double>(p => { progress?.Report((int) p); });
            using (var downloadStream = await _client.DownloadAsync(nodeToDownload, decimalProgress))
            {
                await downloadStream.CopyToAsync(outputFileStream);
            }
        }

        public override async Task UploadAsync(Stream fileStream, string fileName, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null)
        {
            var decimalProgress = new Progress<double>(p => { progress?.Report((int) p); });
            var nodes = await _client.GetNodesAsync();
            // First throws InvalidOperationException if the working folder no longer exists on the
            // account.
            var folder = nodes.First(a => a.Id == _folder.Id);
            try
            {
                await _client.UploadAsync(fileStream, fileName, folder, decimalProgress);
            }
            catch (ApiException ex)
            {
                // A quota refusal is recognised by the text QuotaExceeded in the message and
                // becomes a NotEnoughSpaceException. Every other API error is rethrown with its
                // original stack.
                if (ex.Message.Contains("QuotaExceeded"))
                {
                    throw new NotEnoughSpaceException(ex);
                }

                throw;
            }
        }

        public override async Task<IEnumerable<Folder>> GetAllFolders()
        {
            return await Task.Run(async () =>
            {
                var nodes = await _client.GetNodesAsync();
                var root = nodes.First(a => a.Type == NodeType.Root);
                var folders = nodes.Where(a => a.Type == NodeType.Directory && a.ParentId == root.Id);
                // The root always comes first and is the only entry flagged IsRoot.
                var result = new List<Folder>
                {
                    new Folder(root.Name, root.Id, true)
                };

                result.AddRange(folders.Select(a => new Folder(a.Name, a.Id)));
                return result;
            });
        }

        public override async Task<Folder> CreateFolder(string folderName)
        {
            var nodes = await _client.GetNodesAsync();
            var root = nodes.First(a => a.Type == NodeType.Root);
            // A folder of that name under the root is returned as it is.
            var existingFolder = nodes.FirstOrDefault(a =>
                a.Type == NodeType.Directory && a.ParentId == root.Id && a.Name == folderName);
            if (existingFolder != null)
            {
                return new Folder(existingFolder.Name, existingFolder.Id);
            }

            var newNode = await _client.CreateFolderAsync(folderName, root);
            return new Folder(newNode.Name, newNode.Id);
        }

        public override async Task<IList<CloudFileMetadata>> GetFiles(bool includeMediaInfo = false)
        {
            var result = new List<CloudFileMetadata>();
            await Task.Run(async () =>
            {
                var nodes = await _client.GetNodesAsync();
                var rootFilesNodes =
                    nodes.Where(a => a.Type == NodeType.File && a.ParentId == _folder.Id);
                // A file counts as video when it carries a Video attribute and as a photo when it
                // carries a Preview attribute. A null attribute list leaves both flags false.
                result.AddRange(rootFilesNodes.Select(a => new CloudFileMetadata
                {
                    Name = a.Name,
                    Id = a.Id,
                    WebPath = a.Id,
                    Created = a.CreationDate,
                    IsVideo = a.FileAttributes?.FirstOrDefault(attribute => attribute.Type == FileAttributeType.Video) != null,
                    IsPhoto = a.FileAttributes?.FirstOrDefault(attribute => attribute.Type == FileAttributeType.Preview) != null,
                }));
            });
            return result;
        }

        public override async Task GetPreview(string fileId, Stream returnStream)
        {
            try
            {
                var nodes = await _client.GetNodesAsync();
                var node = nodes.FirstOrDefault(f => f.Id == fileId);
                var preview =
                    await _client.DownloadFileAttributeAsync(node, FileAttributeType.Thumbnail);
                // When there is no thumbnail, returnStream is left untouched. The same holds when
                // the ArgumentNullException below is swallowed.
                if (preview == null)
                    return;

                using (preview)
                    await preview.CopyToAsync(returnStream);
            }
            catch (ArgumentNullException exception)
            {
                // this exception is supposed to appear when file is not a picture
            }
        }

        public override async Task<string> CreateSharedLink(string fileName)
        {
            return null;
        }

        public override async Task<string> GetSharedLink(string fileId)
        {
            var nodes = await _client.GetNodesAsync();
            // The id is matched across the whole account, and the resulting link URI is returned
            // in string form.
            var node = nodes.FirstOrDefault(f => f.Id == fileId);
            var path = await _client.GetDownloadLinkAsync(node);
            return path.ToString();
        }

        public override async Task<Tuple<ulong, ulong>> GetSpaceInfo()
        {
            IAccountInformation accountInformation;
            try
            {
                accountInformation = await _client.GetAccountInformationAsync();
            }
            catch (JsonSerializationException exception)
            {
                // An account reply that fails to deserialize yields (0, 0) instead of an error.
                return new Tuple<ulong, ulong>(0, 0);
            }

            // The tuple is (used, total), each cast to ulong.
            return new Tuple<ulong, ulong>((ulong) accountInformation.UsedQuota, (ulong) accountInformation.TotalQuota);
        }

        public override async Task<CloudFileMetadata> GetFileByName(string fileName)
        {
            var nodes = await _client.GetNodesAsync();
            // Like DeleteAsync, this lookup is limited to files in the working folder.
            var result = nodes.FirstOrDefault(a =>
                a.Type == NodeType.File && a.ParentId == _folder.Id && a.Name == fileName);

            if (result == null)
                return null;

            // Unlike GetFiles, this leaves the photo and video flags false.
            return new CloudFileMetadata
            {
                Name = result.Name,
                Id = result.Id,
                WebPath = result.Id,
                Created = result.CreationDate,
            };
        }

        public override void Logout()
        {
            try
            {
                // Any logout error is swallowed, so this method never throws.
                _client.Logout();
            }
            catch
            {
                // ignored
            }
        }
    }
}
