/*
 * Lets the user choose one cloud storage provider, Dropbox or Mega, through two check flags that
 * exclude each other, and shows a settings view model for that provider, resolved from the
 * container. OnLoadCmd runs InitCloudStorageViewModel through the task utility. That method reads
 * the stored cloud kind and sets the matching flag. Turning a flag on clears the other flag,
 * replaces the child model and loads it in the background. Turning a flag off cancels the child's
 * file imports, but only if the child is that provider's type. Unity fills the public dependency
 * fields after construction.
 */
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.ViewModels.Interfaces;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Unity;

namespace EventQRSender.ViewModel.ViewModels
{
    /// <summary>
    /// This class is responsible for managing the cloud settings view model.
    /// </summary>
    public class CloudSettingsViewModel : BindableBase, INavigationAware
    {
        #region private fields

        /// <summary>
        /// Holds the Mega or Dropbox child model. It stays null until a flag first turns true.
        /// </summary>
        private ICloudStorageViewModel _cloudeStorageViewModel;

        private ISharedAppDataViewModel _sharedAppDataViewModel;

        private bool _dropboxIsChecked;

        private bool _megaIsChecked;

        private CloudKind _cloudKind;

        private ICommand _onloadCmd;

        #endregion

        #region Dependencys

        /// <summary>
        /// These public fields are injected after the constructor runs, so any code reached from
        /// the constructor must not use them.
        /// </summary>
        [Dependency]
        public ICloudService _cloudService;

        [Dependency]
        public IDialogService _dialogService;

        [Dependency]
        public IContainerProvider _containerProvider;

        [Dependency]
        public IApplicationTaskUtility _applicationTaskUtility;

        #endregion

        #region GetSet

        public ICloudStorageViewModel CloudStorageViewModel
        {
            set
            {
                SetProperty(ref _cloudeStorageViewModel, value);
            }
            get
            {
                return _cloudeStorageViewModel;
            }
        }

        public bool MegaIsChecked
        {
            set
            {
                // SetProperty returns false when the value is unchanged. That stops the two
                // setters from calling each other forever: turning Mega on sets Dropbox to false,
                // and the Dropbox setter only cancels its own imports without touching Mega again.
                bool wasSet = SetProperty(ref _megaIsChecked, value);
                if(wasSet)
                {
                    if (value)
                    {
                        // Dropbox is unchecked while its model is still shown, so its imports are
                        // cancelled before the model is replaced.
                        this.DropboxIsChecked = false;
                        CloudStorageViewModel = _containerProvider.Resolve<MegaCloudSettingViewModel>();
                        // The setter returns before OnLoad finishes, because loading runs on a
                        // thread-pool task that is not awaited.
                        Task.Run(async () => await CloudStorageViewModel.OnLoad());
                    }
                    else
                    {
                        // If a Dropbox model has already replaced the child, this check fails and
                        // nothing is cancelled.
                        if (this.CloudStorageViewModel is MegaCloudSettingViewModel megaCloudSettingViewModel)
                        {
                            megaCloudSettingViewModel.FileImportBackgroundService?.CancelAllTasks();
                        }
                    }
                }                
            }
            get
            {
                return _megaIsChecked;
            }
        }

        public bool DropboxIsChecked
        {
            set
            {
                bool wasSet = SetProperty(ref _dropboxIsChecked, value);
                if(wasSet)
                {
                    if (value)
                    {
                        // Mega is unchecked while its model is still shown.
                        this.MegaIsChecked = false;
                        CloudStorageViewModel = _containerProvider.Resolve<DropboxCloudSettingsViewModel>();
                        Task.Run(async () => await CloudStorageViewModel.OnLoad());
                    }
                    else
                    {
                        // Runs, for example, when InitCloudStorageViewModel finds Mega stored
                        // while Dropbox is checked. Dropbox is cleared first, which cancels its
                        // imports, and then Mega is turned on.
                        if (this.CloudStorageViewModel is DropboxCloudSettingsViewModel dropboxCloudSettingViewModel)
                        {
                            dropboxCloudSettingViewModel.FileImportBackgroundService?.CancelAllTasks();
                        }
                    }
                }
            }
            get
            {
                return _dropboxIsChecked;
            }
        }

        public CloudKind CloudKind
        {
            set
            {
                SetProperty(ref _cloudKind, value);
            }
            get
            {
                return _cloudKind;
            }
        }

        /// <summary>
        /// A view model providing access to localization and etc.
        /// </summary>
        public ISharedAppDataViewModel SharedAppDataViewModel
        {
            set
            {
                SetProperty(ref _sharedAppDataViewModel, value);
            }
            get
            {
                return _sharedAppDataViewModel;
            }
        }

        public ICommand OnLoadCmd
        {
            get
            {
                // The command is created on first access and then reused.
                return _onloadCmd ?? (_onloadCmd = new DelegateCommand(() =>
                {
                    // Starts the initialisation on the thread pool, so running the command does
                    // not block the UI thread.
                    Task.Run(async () => await _applicationTaskUtility.ExecuteFetchDataAsync(InitCloudStorageViewModel, null, true));
                }));
            }
        }

        #endregion

        public CloudSettingsViewModel(ISharedAppDataViewModel sharedAppDataViewModel)
        {
            this.SharedAppDataViewModel = sharedAppDataViewModel;
            // Both flags already hold false, so SetProperty reports no change. The branches that
            // would use the not-yet-injected _containerProvider are skipped.
            this.DropboxIsChecked = false;
            this.MegaIsChecked = false;
        }

        private async Task InitCloudStorageViewModel()
        {
            // A null result from the service becomes None, and None clears both flags. That
            // cancels the imports of whichever child was active.
            CloudKind = await _cloudService.GetCloudeKind() ?? CloudKind.None;
            // Dropbox is set before Mega. Stored Dropbox gives Dropbox true and Mega false; stored
            // Mega gives Dropbox false and then Mega true.
            DropboxIsChecked = CloudKind == CloudKind.Dropbox;
            MegaIsChecked = CloudKind == CloudKind.Mega;
        }

        #region INavigationAware

        /// <summary>
        /// Returning true lets Prism reuse this instance on every navigation instead of creating a
        /// new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {           
            
        }

        #endregion
    }
}
