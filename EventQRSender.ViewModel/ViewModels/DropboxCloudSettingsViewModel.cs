/*
 * Connects Dropbox as the app's cloud storage. An access token is typed in or obtained by OAuth,
 * checked by building a temporary API client, and then the account's folders are listed so one can
 * be chosen and applied. OnLoad restores a saved connection only when the stored cloud kind is
 * Dropbox, and every login path ends in FetchFolderInfo, which fills CloudFolders and
 * SelectedFolder from CloudApi. A null CloudApi means "not connected" throughout, and the
 * commands' enabled states follow these properties through ObservesProperty, so they must be
 * changed through their setters to refresh the buttons.
 */
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.FileAPIs;
using EventQRSender.Common.Domain;
using EventQRSender.CultureLocalization;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.BackgroundService.Interfaces;
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Unity;
using IDialogService = Prism.Services.Dialogs.IDialogService;

namespace EventQRSender.ViewModel.ViewModels
{
    public class DropboxCloudSettingsViewModel : BindableBase, ICloudStorageViewModel
    {
        private string _accessToken;
        private string _newFolderName;

        private CloudApi _cloudApi;
        private FolderConnectionInfo _cloudFolder;
        /// <summary>
        /// The connection last restored, logged into or applied; an empty instance stands for no
        /// usable connection.
        /// </summary>
        private DropboxConnectionInfo _currentConnectionInfo;
        private ObservableCollection<FolderConnectionInfo> _cloudFolders;

        /// <summary>
        /// Unity fills these public fields by injection after the object is created.
        /// </summary>
        [Dependency]
        public IDropboxCloudService _dropboxCloudService;
        [Dependency]
        public IFileImportBackgroundService FileImportBackgroundService;
        [Dependency]
        public IDialogService _dialogService;
        [Dependency]
        public IApplicationTaskUtility _applicationTaskUtility;
        [Dependency]
        public ICloudService _cloudService;

        private ICommand _logInCmd;
        private ICommand _createFolderCmd;
        private ICommand _applyNewConnectionCmd;
        private ICommand _oauthLoginCmd;

        public CloudKind CloudKind => CloudKind.Dropbox;
        /// <summary>
        /// TryLogin already catches its own errors, so this outer catch repeats the same reset to a
        /// disconnected state for anything that still escapes. Observing CurrentConnectionInfo
        /// re-evaluates the enabled state after each login attempt.
        /// </summary>
        public ICommand LogInCmd => _logInCmd ?? (_logInCmd = new DelegateCommand(async () =>
        {
            try
            {
                await _applicationTaskUtility.ExecuteFetchDataAsync(TryLogin);
            }
            catch (Exception)
            {
                _applicationTaskUtility.ShowInformationMessage(
                    Localization.GetResource("CloudLoginFailedMessage"),
                    InformationKind.Error);
                CloudApi = null;
                CurrentConnectionInfo = new DropboxConnectionInfo();
            }
        }, () => !string.IsNullOrEmpty(AccessToken))
            .ObservesProperty(() => AccessToken)
            .ObservesProperty(() => CurrentConnectionInfo));

        /// <summary>
        /// Enabled only after a successful login has set CloudApi and a folder is chosen. If
        /// TryApplyConnection rethrows, the import resume below is skipped.
        /// </summary>
        public ICommand ApplyNewConnectionCmd => _applyNewConnectionCmd ?? (_applyNewConnectionCmd = new DelegateCommand(async () =>
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(async () =>
            {
                await TryApplyConnection();
                if (FileImportBackgroundService != null)
                {
                    await FileImportBackgroundService.ContinueProcessingAsync();
                }
            });
        }, () => CloudApi != null && SelectedFolder != null && !string.IsNullOrEmpty(AccessToken))
            .ObservesProperty(() => CloudApi)
            .ObservesProperty(() => SelectedFolder)
            .ObservesProperty(() => AccessToken));

        /// <summary>
        /// Always enabled, because OAuth supplies the token itself.
        /// </summary>
        public ICommand OAuthLoginCmd => _oauthLoginCmd ?? (_oauthLoginCmd = new DelegateCommand(async () =>
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(TryOAuthLogin);
        }));

        /// <summary>
        /// The enabled check rejects a name that already exists, compared case-insensitively:
        /// "photos" is blocked when "Photos" is listed, and the root is listed as "Root". Only
        /// NewFolderName is observed, so the check is re-run only when the name changes.
        /// </summary>
        public ICommand CreateFolderCmd => _createFolderCmd ?? (_createFolderCmd = new DelegateCommand(async () =>
        {
            // A failure is shown as a message rather than escaping the command.
            await _applicationTaskUtility.ExecuteFetchDataAsync(async () =>
            {
                var newFolder = await CloudApi.CreateFolder(NewFolderName);

                // The new folder is selected and appended to the list, so it can be applied
                // without listing the folders again.
                SelectedFolder = new FolderConnectionInfo
                {
                    FolderId = newFolder.Id,
                    FolderName = newFolder.Name
                };

                CloudFolders.Add(SelectedFolder);
                // Clearing the name disables this command again.
                NewFolderName = string.Empty;
            });
        }, () => !string.IsNullOrEmpty(NewFolderName)
                && CloudApi != null
                && CloudFolders != null
                && !CloudFolders.Select(e => e.FolderName.ToLower()).Contains(NewFolderName.ToLower()))
            .ObservesProperty(() => NewFolderName));

        public string AccessToken { get => _accessToken; set => SetProperty(ref _accessToken, value); }
        public string NewFolderName { get => _newFolderName; set => SetProperty(ref _newFolderName, value); }
        public ObservableCollection<FolderConnectionInfo> CloudFolders { get => _cloudFolders; set => SetProperty(ref _cloudFolders, value); }
        public FolderConnectionInfo SelectedFolder { get => _cloudFolder; set => SetProperty(ref _cloudFolder, value); }
        public CloudApi CloudApi { get => _cloudApi; set => SetProperty(ref _cloudApi, value); }
        public DropboxConnectionInfo CurrentConnectionInfo { get => _currentConnectionInfo; set => SetProperty(ref _currentConnectionInfo, value); }

        public async Task OnLoad()
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(async () =>
            {
                // Restoring runs on the thread pool, and any failure becomes the disconnected
                // state instead of propagating.
                await Task.Run(async () =>
                {
                    try
                    {
                        await InitCurrentConnectionInfo();
                    }
                    catch (Exception)
                    {
                        CurrentConnectionInfo = new DropboxConnectionInfo();
                        CloudApi = null;
                    }
                });
            });
            // Imports cancelled while another provider was shown resume once the active
            // connection is restored.
            if (CloudApi != null && FileImportBackgroundService != null)
            {
                await _applicationTaskUtility.ExecuteFetchDataAsync(FileImportBackgroundService.ContinueProcessingAsync);
            }
        }

        /// <summary>
        /// There are three outcomes. With no saved token, the connection info is left empty. With a
        /// saved token while another provider is active, the token is shown but the connection info
        /// stays empty. With Dropbox active, the info is restored, a client is built and the
        /// folders are fetched.
        /// </summary>
        private async Task InitCurrentConnectionInfo()
        {
            try
            {
                var connectionInfo = await _dropboxCloudService.GetConnectionInfo();

                if (string.IsNullOrEmpty(connectionInfo.AccessToken))
                {
                    CurrentConnectionInfo = new DropboxConnectionInfo();
                    return;
                }

                // Set before the provider check so the token field is prefilled even when Dropbox
                // is not the active provider, and the user can log in again without retyping it.
                AccessToken = connectionInfo.AccessToken;
                var cloudKind = await _cloudService.GetCloudeKind();

                if (cloudKind == null || cloudKind.Value != CloudKind.Dropbox)
                {
                    CurrentConnectionInfo = new DropboxConnectionInfo();
                    return;
                }

                CurrentConnectionInfo = connectionInfo;

                var tempApi = await _dropboxCloudService.GetTempApiClient(AccessToken);
                
                // A null client leaves CloudApi unset, which keeps the apply and create-folder
                // commands disabled.
                if (tempApi != null)
                {
                    CloudApi = tempApi.CloudeApi;
                    await FetchFolderInfo();
                }
            }
            catch (Exception)
            {
                CurrentConnectionInfo = new DropboxConnectionInfo();
                CloudApi = null;
            }
        }

        /// <summary>
        /// Folder ids come straight from the API, and the root's display name is replaced with
        /// "Root". The saved FolderId is selected when present; otherwise the root is selected.
        /// First throws when there is no root or the saved folder is not in the list. The catch
        /// then empties the list, clears CloudApi and rethrows, so each caller picks its own
        /// message. For example, after a login a missing saved folder ends in TryLogin's failure
        /// message.
        /// </summary>
        private async Task FetchFolderInfo()
        {
            IEnumerable<Folder> folders;
            try
            {
                folders = await CloudApi.GetAllFolders();

                CloudFolders = new ObservableCollection<FolderConnectionInfo>(
                    folders.Select(e => new FolderConnectionInfo
                    {
                        FolderId = e.Id,
                        FolderName = e.IsRoot ? "Root" : e.Name
                    })
                );

                // The root id is read from the raw folders because its display name in
                // CloudFolders has already been replaced.
                var rootId = folders.First(e => e.IsRoot).Id;

                if (string.IsNullOrEmpty(CurrentConnectionInfo.FolderId))
                {
                    SelectedFolder = CloudFolders.First(e => e.FolderId == rootId);
                }
                else
                {
                    SelectedFolder = CloudFolders.First(e => e.FolderId == CurrentConnectionInfo.FolderId);
                }
            }
            catch (Exception)
            {
                CloudFolders = new ObservableCollection<FolderConnectionInfo>();
                CloudApi = null;

                // Пробрасываем исключение дальше для обработки в вызывающем коде
                throw;
            }
        }

        /// <summary>
        /// A null client means the token was rejected without an exception: the failure message is
        /// shown and the state is left as it was. On success the new connection info carries only
        /// the token, so its empty FolderId makes FetchFolderInfo select the root.
        /// </summary>
        private async Task TryLogin()
        {
            try
            {
                var tempApi = await _dropboxCloudService.GetTempApiClient(AccessToken);

                if (tempApi != null)
                {
                    _applicationTaskUtility.ShowInformationMessage(
                        Localization.GetResource("CloudLoginSuccessMessage"),
                        InformationKind.Success);

                    CloudApi = tempApi.CloudeApi;

                    CurrentConnectionInfo = new DropboxConnectionInfo
                    {
                        AccessToken = this.AccessToken,
                    };

                    await FetchFolderInfo();
                }
                else
                {
                    _applicationTaskUtility.ShowInformationMessage(
                        Localization.GetResource("CloudLoginFailedMessage"),
                        InformationKind.Error);
                }
            }
            catch (Exception)
            {
                _applicationTaskUtility.ShowInformationMessage(
                    Localization.GetResource("CloudLoginFailedMessage"),
                    InformationKind.Error);
                CloudApi = null;
                CurrentConnectionInfo = new DropboxConnectionInfo();
            }
        }

        /// <summary>
        /// A full update happens when the token differs from the stored one or another provider is
        /// active. Otherwise only the folder changes. In either case CurrentConnectionInfo is then
        /// rebuilt with the applied folder, and import statuses are cleared and the current import
        /// rerun.
        /// </summary>
        private async Task TryApplyConnection()
        {
            await Task.Run(async () =>
            {
                try
                {
                    var cloudKind = await _cloudService.GetCloudeKind();
                    var existingConnectionInfo = await _dropboxCloudService.GetConnectionInfo();

                    // Проверяем, изменился ли токен или это новое подключение
                    if (existingConnectionInfo.AccessToken != CurrentConnectionInfo.AccessToken ||
                        cloudKind == null || cloudKind.Value != CloudKind.Dropbox)
                    {
                        // Обновляем подключение и устанавливаем Cloud Kind
                        await _dropboxCloudService.UpdateConnectionInfo(new DropboxConnectionInfo()
                        {
                            AccessToken = CurrentConnectionInfo.AccessToken,
                            FolderId = SelectedFolder.FolderId
                        });

                        await _cloudService.SetCloudKind(CloudKind.Dropbox);
                    }
                    else
                    {
                        // Только обновляем папку
                        await _dropboxCloudService.UpdateFolderId(SelectedFolder.FolderId);
                        _cloudService.UpdateFolder(SelectedFolder.FolderId);
                    }

                    CurrentConnectionInfo = new DropboxConnectionInfo
                    {
                        AccessToken = CurrentConnectionInfo.AccessToken,
                        FolderId = SelectedFolder.FolderId
                    };

                    await FileImportBackgroundService.ClearStatusesAndRerunCurrentImport();
                }
                catch (Exception ex)
                {
                    // The message is chosen by matching text in the exception message; any other
                    // error shows its raw message appended. The rethrow lets ApplyNewConnectionCmd
                    // skip resuming imports.
                    if (ex.Message.Contains("invalid_access_token") || ex.Message.Contains("AuthException"))
                    {
                        _applicationTaskUtility.ShowInformationMessage(
                            "Неверный токен доступа. Пожалуйста, проверьте токен или получите новый через OAuth.",
                            InformationKind.Error);
                    }
                    else
                    {
                        _applicationTaskUtility.ShowInformationMessage(
                            "Ошибка применения настроек Dropbox: " + ex.Message,
                            InformationKind.Error);
                    }
                    throw;
                }
            });
        }

        /// <summary>
        /// An empty token from OAuth shows the failure message. An InvalidOperationException from
        /// the OAuth step opens the key setup dialog, and confirming it with OK starts the whole
        /// login again recursively. Each retry handles its own errors, and the chain ends as soon
        /// as the dialog is not confirmed. Other errors show their raw message.
        /// </summary>
        private async Task TryOAuthLogin()
        {
            try
            {
                var accessToken = await _dropboxCloudService.AuthenticateWithOAuthAsync();
                
                if (!string.IsNullOrEmpty(accessToken))
                {
                    AccessToken = accessToken;
                    
                    _applicationTaskUtility.ShowInformationMessage(
                        Localization.GetResource("CloudLoginSuccessMessage"),
                        InformationKind.Success);

                    var tempApi = await _dropboxCloudService.GetTempApiClient(accessToken);
                    
                    if (tempApi != null)
                    {
                        CloudApi = tempApi.CloudeApi;

                        CurrentConnectionInfo = new DropboxConnectionInfo
                        {
                            AccessToken = accessToken,
                        };

                        await FetchFolderInfo();
                    }
                }
                else
                {
                    _applicationTaskUtility.ShowInformationMessage(
                        Localization.GetResource("CloudLoginFailedMessage"),
                        InformationKind.Error);
                }
            }
            catch (InvalidOperationException)
            {
                // Показываем диалог настройки ключей
                var result = await ShowOAuthSetupDialog();
                if (result == ButtonResult.OK)
                {
                    // Повторно запускаем аутентификацию после настройки ключей
                    await TryOAuthLogin();
                }
            }
            catch (Exception ex)
            {
                _applicationTaskUtility.ShowInformationMessage(
                    "Ошибка OAuth аутентификации: " + ex.Message,
                    InformationKind.Error);
            }
        }

        /// <summary>
        /// Prism's ShowDialog is modal and runs the callback before it returns, so the returned
        /// value is the button the dialog closed with. Cancel is kept only if the callback never
        /// runs.
        /// </summary>
        private async Task<ButtonResult> ShowOAuthSetupDialog()
        {
            var parameters = new DialogParameters();
            var result = ButtonResult.Cancel; // По умолчанию отменяем
            
            // Shown on the calling thread, the UI thread that ran the command; a window can't be
            // made on the thread pool.
            _dialogService.ShowDialog("DropboxOAuthSetupDialogView", parameters, (dialogResult) =>
            {
                result = dialogResult.Result;
            });
            
            return result;
        }
    }
}
