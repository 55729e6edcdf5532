/*
 * Mega settings page: the user logs in, picks or creates a cloud folder, and applies it as the
 * import target. OnLoad restores the stored login and, while Mega is the active kind, signs in and
 * lists folders; TryLogin does the same for typed credentials. Applying stores the connection,
 * makes Mega the active kind and restarts the background import so files go to the chosen folder.
 * The services are public fields filled by the container through [Dependency], so they are null
 * until injection.
 */
using EventQRSender.CloudStorage.FileAPIs;
using EventQRSender.Common.Domain;
using EventQRSender.CultureLocalization;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.BackgroundService.Interfaces;
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.Models;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Unity;

namespace EventQRSender.ViewModel.ViewModels
{
    /// <summary>
    /// Settings page for the Mega connection, in the shape of the Dropbox page: Login and Password
    /// are what the user typed, CurrentConnectionInfo what a load or login has accepted.
    /// </summary>
    public class MegaCloudSettingViewModel : BindableBase, ICloudStorageViewModel
    {
        private string _login;
        private string _password;
        private string _newFolderName;

        /// <summary>
        /// Set only by a successful sign-in and cleared on failure; the apply and create-folder
        /// commands need it.
        /// </summary>
        private CloudApi _cloudApi;
        private FolderConnectionInfo _cloudFolder;
        /// <summary>
        /// Credentials a load or login accepted; apply stores these rather than the typed Login and
        /// Password, so typing without logging in changes nothing stored.
        /// </summary>
        private MegaConectionInfo _currentConnectionInfo;
        private ObservableCollection<FolderConnectionInfo> _cloudFolders;

        [Dependency]
        public IMegaCloudService _megaCloudService;
        [Dependency]
        public IFileImportBackgroundService FileImportBackgroundService;
        [Dependency]
        public IApplicationTaskUtility _applicationTaskUtility;
        [Dependency]
        public ICloudService _cloudService;

        private ICommand _logInCmd;
        private ICommand _createFolderCmd;
        private ICommand _applyNewConnectionCmd;

        public CloudKind CloudKind => CloudKind.Mega;

        /// <summary>
        /// Enabled only with both fields filled; ObservesProperty re-evaluates that whenever either
        /// changes.
        /// </summary>
        public ICommand LogInCmd => _logInCmd ?? (_logInCmd = new DelegateCommand(async () =>
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(TryLogin);
        }, () => !string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(Password))
            .ObservesProperty(() => Login)
            .ObservesProperty(() => Password));

        public ICommand ApplyNewConnectionCmd => _applyNewConnectionCmd ?? (_applyNewConnectionCmd = new DelegateCommand(async () =>
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(async () =>
            {
                // TryApplyConnection already reruns the import; this second pass uploads only
                // files still not imported by then.
                await TryApplyConnection();
                if (FileImportBackgroundService != null)
                {
                    await FileImportBackgroundService.ContinueProcessingAsync();
                }
            });
        }, () => CloudApi != null && SelectedFolder != null && !string.IsNullOrEmpty(Login))
            .ObservesProperty(() => CloudApi)
            .ObservesProperty(() => SelectedFolder)
            .ObservesProperty(() => Login));

        /// <summary>
        /// The name check ignores case, so with Photos in the list photos is refused; it is
        /// re-evaluated only when NewFolderName changes.
        /// </summary>
        public ICommand CreateFolderCmd => _createFolderCmd ?? (_createFolderCmd = new DelegateCommand(async () =>
        {
            await _applicationTaskUtility.ExecuteFetchDataAsync(async () =>
            {
                // The new folder becomes the selection and joins the list, so applying next uses
                // it without listing folders again.
                var newFolder = await CloudApi.CreateFolder(NewFolderName);
                SelectedFolder = new FolderConnectionInfo
                {
                    FolderId = newFolder.Id,
                    FolderName = newFolder.Name
                };
                CloudFolders.Add(SelectedFolder);
                NewFolderName = string.Empty;
            });
        }, () => !string.IsNullOrEmpty(NewFolderName)
                && CloudApi != null
                && CloudFolders != null
                && !CloudFolders.Select(e => e.FolderName.ToLower()).Contains(NewFolderName.ToLower()))
            .ObservesProperty(() => NewFolderName));

        public string Login { get => _login; set => SetProperty(ref _login, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string NewFolderName { get => _newFolderName; set => SetProperty(ref _newFolderName, value); }
        public ObservableCollection<FolderConnectionInfo> CloudFolders { get => _cloudFolders; set => SetProperty(ref _cloudFolders, value); }
        public FolderConnectionInfo SelectedFolder { get => _cloudFolder; set => SetProperty(ref _cloudFolder, value); }
        public CloudApi CloudApi { get => _cloudApi; set => SetProperty(ref _cloudApi, value); }
        public MegaConectionInfo CurrentConnectionInfo { get => _currentConnectionInfo; set => SetProperty(ref _currentConnectionInfo, value); }

        /// <summary>
        /// Restores the stored login; the connection and client only while Mega is the active kind.
        /// Any failure leaves an empty connection and no client. With a restored client, imports that
        /// were cancelled while another provider was shown resume.
        /// </summary>
        public async Task OnLoad()
        {
            // Task.Run moves the reads and sign-in off the caller's thread; the inner catch means
            // ExecuteFetchDataAsync sees no failure from this step, so loading shows no error.
            await _applicationTaskUtility.ExecuteFetchDataAsync(() => Task.Run(async () =>
            {
                try
                {
                    var connectionInfo = await _megaCloudService.GetConnectionInfo();
                    // Reset first, so an early return leaves an empty connection rather than one
                    // from an earlier load.
                    CurrentConnectionInfo = new MegaConectionInfo();
                    if (string.IsNullOrEmpty(connectionInfo.Login))
                        return;

                    // The login is restored even when another kind is active, so the user can
                    // apply Mega again without retyping.
                    Login = connectionInfo.Login;
                    Password = connectionInfo.Password;
                    var cloudKind = await _cloudService.GetCloudeKind();
                    if (cloudKind == null || cloudKind.Value != CloudKind.Mega)
                        return;

                    // Only now is the stored connection accepted; FetchFolderInfo reads its
                    // FolderId to pick the selection.
                    CurrentConnectionInfo = connectionInfo;
                    var tempApi = await _megaCloudService.GetTempApiClient(Login, Password);
                    if (tempApi != null)
                    {
                        CloudApi = tempApi.CloudeApi;
                        await FetchFolderInfo();
                    }
                }
                catch (Exception)
                {
                    CurrentConnectionInfo = new MegaConectionInfo();
                    CloudApi = null;
                }
            }));
            // A separate busy run, made only when the sign-in and folder listing succeeded.
            if (CloudApi != null && FileImportBackgroundService != null)
            {
                await _applicationTaskUtility.ExecuteFetchDataAsync(FileImportBackgroundService.ContinueProcessingAsync);
            }
        }

        /// <summary>
        /// Lists folders and selects the stored one, or the root ("Root") when none is stored.
        /// </summary>
        private async Task FetchFolderInfo()
        {
            try
            {
                var folders = await CloudApi.GetAllFolders();
                CloudFolders = new ObservableCollection<FolderConnectionInfo>(folders.Select(e => new FolderConnectionInfo
                {
                    FolderId = e.Id,
                    FolderName = e.IsRoot ? "Root" : e.Name
                }));
                // An empty stored FolderId selects the root's id; the first First throws when no
                // root is listed, the second when the stored id is no longer among the folders.
                var folderId = string.IsNullOrEmpty(CurrentConnectionInfo.FolderId)
                    ? folders.First(e => e.IsRoot).Id
                    : CurrentConnectionInfo.FolderId;
                SelectedFolder = CloudFolders.First(e => e.FolderId == folderId);
            }
            catch (Exception)
            {
                // The list is emptied and the client dropped before rethrowing, which disables the
                // commands that need a client; the caller reports or absorbs the error.
                CloudFolders = new ObservableCollection<FolderConnectionInfo>();
                CloudApi = null;
                throw;
            }
        }

        private async Task TryLogin()
        {
            try
            {
                var tempApi = await _megaCloudService.GetTempApiClient(Login, Password);
                // A null client means Mega rejected the login; nothing else is changed then.
                if (tempApi == null)
                {
                    _applicationTaskUtility.ShowInformationMessage(
                        Localization.GetResource("CloudLoginFailedMessage"),
                        InformationKind.Error);
                    return;
                }

                _applicationTaskUtility.ShowInformationMessage(
                    Localization.GetResource("CloudLoginSuccessMessage"),
                    InformationKind.Success);
                CloudApi = tempApi.CloudeApi;
                // No FolderId is carried over, so FetchFolderInfo selects the root after a new
                // login.
                CurrentConnectionInfo = new MegaConectionInfo {Login = Login, Password = Password};
                await FetchFolderInfo();
            }
            catch (Exception)
            {
                // Any other failure, including one rethrown by FetchFolderInfo, is reported as a
                // failed login and clears the client and connection.
                _applicationTaskUtility.ShowInformationMessage(
                    Localization.GetResource("CloudLoginFailedMessage"),
                    InformationKind.Error);
                CloudApi = null;
                CurrentConnectionInfo = new MegaConectionInfo();
            }
        }

        /// <summary>
        /// Stores the whole connection and makes Mega the active kind when the login or password
        /// differs from the stored ones or another kind is active; otherwise only the folder. Then
        /// clears the import statuses and reruns the import.
        /// </summary>
        private async Task TryApplyConnection()
        {
            await Task.Run(async () =>
            {
                try
                {
                    var cloudKind = await _cloudService.GetCloudeKind();
                    var existingConnectionInfo = await _megaCloudService.GetConnectionInfo();
                    var connectionInfo = new MegaConectionInfo
                    {
                        Login = CurrentConnectionInfo.Login,
                        Password = CurrentConnectionInfo.Password,
                        FolderId = SelectedFolder.FolderId
                    };

                    // Example: the same login and password with Mega already active take the else
                    // branch and change only the folder; a new password or another active kind
                    // stores everything and switches the kind.
                    if (existingConnectionInfo.Login != connectionInfo.Login ||
                        existingConnectionInfo.Password != connectionInfo.Password ||
                        cloudKind == null || cloudKind.Value != CloudKind.Mega)
                    {
                        await _megaCloudService.UpdateConnectionInfo(connectionInfo);
                        // With the connection stored first, the next GetActiveCloudApi reads the
                        // new credentials, finds its key changed and signs in again.
                        await _cloudService.SetCloudKind(CloudKind.Mega);
                    }
                    else
                    {
                        await _megaCloudService.UpdateFolderId(SelectedFolder.FolderId);
                        // Moves the signed-in API at once, besides storing the id for later
                        // sessions.
                        _cloudService.UpdateFolder(SelectedFolder.FolderId);
                    }

                    CurrentConnectionInfo = connectionInfo;
                    // Cancels the running pass, clears every status and runs a pass, so all known
                    // files are uploaded again into the chosen folder.
                    await FileImportBackgroundService.ClearStatusesAndRerunCurrentImport();
                }
                catch (Exception ex)
                {
                    _applicationTaskUtility.ShowInformationMessage(
                        "Ошибка применения настроек Mega: " + ex.Message,
                        InformationKind.Error);
                    // ExecuteFetchDataAsync catches the rethrown error too and replaces this
                    // message with the exception's own message.
                    throw;
                }
            });
        }
    }
}
