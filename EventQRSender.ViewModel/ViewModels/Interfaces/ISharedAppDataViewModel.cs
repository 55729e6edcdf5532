using EventQRSender.ViewModel.Models;

namespace EventQRSender.ViewModel.ViewModels.Interfaces
{
    /// <summary>
    /// What the shell shows for every screen: whether work is running and the last message.
    /// </summary>
    public interface ISharedAppDataViewModel
    {
        bool IsBusy { get; set; }

        string InformationMessage { get; set; }

        InformationKind InformationKind { get; set; }
    }
}
