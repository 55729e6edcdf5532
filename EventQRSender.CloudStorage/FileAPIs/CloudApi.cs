/*
 * Defines a cloud file store that works inside one selected folder. A caller picks the folder with
 * UpdateFolderToWorkWith, and the upload, download, delete, preview, link and lookup calls then
 * resolve the names they are given against that folder. Folder listing, folder creation and space
 * queries cover the whole account.
 */
using EventQRSender.CloudStorage.Entities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EventQRSender.CloudStorage.FileAPIs
{
    public abstract class CloudApi
    {

        public abstract void UpdateFolderToWorkWith(Folder folder);
        public abstract Task UploadAsync(System.IO.Stream fileStream, string fileName, IProgress<int> progress = null, CancellationToken? cancellationToken = null);
        public abstract Task DeleteAsync(string fileName);
        public abstract Task DownloadAsync(string fileName, System.IO.Stream outputFileStream, IProgress<int> progress = null,
            CancellationToken? cancellationToken = null);
        public abstract Task<IEnumerable<Folder>> GetAllFolders();
        public abstract Task<Folder> CreateFolder(string folderName);
        public abstract Task<IList<CloudFileMetadata>> GetFiles(bool includeMediaInfo = false);

        public abstract Task GetPreview(string fileName, System.IO.Stream ouputStream);
        public abstract Task<string> CreateSharedLink(string fileName);
        public abstract Task<string> GetSharedLink(string fileName);

        /// <summary>
        /// Item1 is the used space and Item2 the allocated space, as the Dropbox implementation
        /// fills them.
        /// </summary>
        public abstract Task<Tuple<ulong, ulong>> GetSpaceInfo();

        public abstract Task<CloudFileMetadata> GetFileByName(string fileName);
        public abstract void Logout();
        
    }
}
