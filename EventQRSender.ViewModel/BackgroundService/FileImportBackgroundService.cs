/*
 * Uploads files found in the hot folders to the active cloud folder and remembers what it has
 * done. Each pass runs under a one-slot semaphore: it gets the active CloudApi, adds newly seen
 * files to _importFiles, then uploads every file not yet marked imported and records its cloud id
 * and web path. Cancelling swaps in a fresh token source and cancels the old one, so only passes
 * holding the old token stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.BackgroundService.Interfaces;

namespace EventQRSender.ViewModel.BackgroundService
{
    /// <summary>
    /// One pass runs at a time, through the active CloudApi; with none, a pass does nothing.
    /// </summary>
    public class FileImportBackgroundService : IFileImportBackgroundService
    {
        private readonly ICloudService _cloudService;
        private readonly IHotFolderService _hotFolderService;
        private readonly SemaphoreSlim _passLock = new SemaphoreSlim(1);
        private readonly List<ImportFile> _importFiles = new List<ImportFile>();
        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        public FileImportBackgroundService(ICloudService cloudService, IHotFolderService hotFolderService)
        {
            _cloudService = cloudService;
            _hotFolderService = hotFolderService;
        }

        /// <summary>
        /// Returns a copy of the list; the ImportFile objects in it are the same ones later passes
        /// update.
        /// </summary>
        public IReadOnlyList<ImportFile> ImportFiles => _importFiles.ToList();

        public async Task ContinueProcessingAsync()
        {
            // The token is read before waiting, so a cancel issued while this pass waits for the
            // lock still stops it.
            var cancellationToken = _cancellation.Token;
            await _passLock.WaitAsync();
            try
            {
                var cloudApi = await _cloudService.GetActiveCloudApi();
                if (cloudApi == null)
                    return;

                foreach (var hotFolder in (await _hotFolderService.GetHotFolders()).Where(f => f.IsAvailable))
                foreach (var path in Directory.GetFiles(hotFolder.FolderPath).Where(p => _importFiles.All(f => f.LocalPath != p)))
                    _importFiles.Add(new ImportFile {LocalPath = path, Name = Path.GetFileName(path), Created = File.GetCreationTime(path)});

                foreach (var importFile in _importFiles.Where(f => !f.IsImported).ToList())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var stream = File.OpenRead(importFile.LocalPath))
                        await cloudApi.UploadAsync(stream, importFile.Name, null, cancellationToken);
                    // The file is looked up by name after the upload to learn its id and web path;
                    // both stay null when no file of that name is found.
                    var cloudFile = await cloudApi.GetFileByName(importFile.Name);
                    importFile.WebPath = cloudFile?.WebPath;
                    importFile.Id = cloudFile?.Id;
                    importFile.IsImported = true;
                }
            }
            catch (OperationCanceledException)
            {
                // the pass ends where it was cancelled
            }
            finally
            {
                _passLock.Release();
            }
        }

        public void CancelAllTasks()
        {
            var cancellation = _cancellation;
            _cancellation = new CancellationTokenSource();
            // Cancel runs after the swap, so a pass started from now on gets the new, uncancelled
            // token.
            cancellation.Cancel();
        }

        public async Task ClearStatusesAndRerunCurrentImport()
        {
            CancelAllTasks();
            // Taking the lock lets the cancelled pass end first, so it cannot mark a file imported
            // after the reset.
            await _passLock.WaitAsync();
            foreach (var importFile in _importFiles)
            {
                importFile.IsImported = false;
                importFile.WebPath = null;
                importFile.Id = null;
            }

            _passLock.Release();
            await ContinueProcessingAsync();
        }
    }
}
