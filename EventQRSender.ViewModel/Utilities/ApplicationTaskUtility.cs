/*
 * Runs screen work with a shared busy flag and turns its failures into an error message on the
 * shared view model, which also holds the last success message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.Models;
using EventQRSender.ViewModel.ViewModels.Interfaces;

namespace EventQRSender.ViewModel.Utilities
{
    public class ApplicationTaskUtility : IApplicationTaskUtility
    {
        private readonly ISharedAppDataViewModel _sharedAppDataViewModel;
        /// <summary>
        /// Number of busy runs under way; with two started and one finished it is 1, so IsBusy
        /// stays true until the last ends.
        /// </summary>
        private int _runningCount;

        public ApplicationTaskUtility(ISharedAppDataViewModel sharedAppDataViewModel)
        {
            _sharedAppDataViewModel = sharedAppDataViewModel;
        }

        public async Task ExecuteFetchDataAsync(Func<Task> fetchData, string errorMessage = null, bool showBusy = true)
        {
            if (showBusy)
                _sharedAppDataViewModel.IsBusy = Interlocked.Increment(ref _runningCount) > 0;
            try
            {
                await fetchData();
            }
            catch (Exception exception)
            {
                // The exception ends here, so the caller's await completes normally after a
                // failure.
                ShowInformationMessage(errorMessage ?? exception.Message, InformationKind.Error);
            }
            finally
            {
                if (showBusy)
                    _sharedAppDataViewModel.IsBusy = Interlocked.Decrement(ref _runningCount) > 0;
            }
        }

        public void ShowInformationMessage(string message, InformationKind informationKind)
        {
            _sharedAppDataViewModel.InformationKind = informationKind;
            _sharedAppDataViewModel.InformationMessage = message;
        }
    }
}
