using System.Collections.Generic;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;

namespace EventQRSender.ViewModel.BackgroundService.Interfaces
{
    /// <summary>
    /// Imports the files of the available hot folders into the active cloud folder.
    /// </summary>
    public interface IFileImportBackgroundService
    {
        /// <summary>
        /// The hot folders' files met so far, with their import status.
        /// </summary>
        IReadOnlyList<ImportFile> ImportFiles { get; }

        /// <summary>
        /// Runs a pass: uploads every file that is not imported yet.
        /// </summary>
        Task ContinueProcessingAsync();

        /// <summary>
        /// Cancels the pass under way.
        /// </summary>
        void CancelAllTasks();

        /// <summary>
        /// Cancels, marks every file not imported and runs a pass.
        /// </summary>
        Task ClearStatusesAndRerunCurrentImport();
    }
}
