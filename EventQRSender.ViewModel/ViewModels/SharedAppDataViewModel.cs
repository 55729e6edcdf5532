/*
 * Holds the state that the screens share: the busy flag and the latest information message with
 * its kind. Each setter goes through Prism's SetProperty, which raises PropertyChanged only when
 * the value changes.
 */
using EventQRSender.ViewModel.Models;
using EventQRSender.ViewModel.ViewModels.Interfaces;
using Prism.Mvvm;

namespace EventQRSender.ViewModel.ViewModels
{
    public class SharedAppDataViewModel : BindableBase, ISharedAppDataViewModel
    {
        private bool _isBusy;
        private string _informationMessage;
        private InformationKind _informationKind;

        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        public InformationKind InformationKind { get => _informationKind; set => SetProperty(ref _informationKind, value); }

        public string InformationMessage { get => _informationMessage; set => SetProperty(ref _informationMessage, value); }
    }
}
