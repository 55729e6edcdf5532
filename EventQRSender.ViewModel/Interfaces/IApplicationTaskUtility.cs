using System;
using System.Threading.Tasks;
using EventQRSender.ViewModel.Models;

namespace EventQRSender.ViewModel.Interfaces
{
    public interface IApplicationTaskUtility
    {
        /// <summary>
        /// Runs the work while the screens show themselves busy. A failure that escapes the work
        /// ends here and is shown as an error: errorMessage, or the failure's own message.
        /// </summary>
        Task ExecuteFetchDataAsync(Func<Task> fetchData, string errorMessage = null, bool showBusy = true);

        void ShowInformationMessage(string message, InformationKind informationKind);
    }
}
