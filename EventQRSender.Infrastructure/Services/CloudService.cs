/*
 * Hands out one signed-in CloudApi for whichever provider kind is stored, and reuses it across
 * calls. GetActiveCloudApi reads the kind, fetches that provider's stored connection, and signs in
 * again only when a key made of the kind and its credentials differs from the last successful one.
 * Either way it then points the API at the stored folder, so a folder change takes effect on the
 * next call without a new sign-in.
 */
using System;
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.FileAPIs;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;

namespace EventQRSender.Infrastructure.Services
{
    /// <summary>
    /// Keeps the stored kind and the active client: signed in once and reused while the kind and its
    /// connection stay the same; a new folder only moves it.
    /// </summary>
    public class CloudService : ICloudService
    {
        private readonly SettingsDatabase _database;
        private readonly IDropboxCloudService _dropboxCloudService;
        private readonly IMegaCloudService _megaCloudService;

        private CloudApi _activeApi;
        /// <summary>
        /// Key of the connection _activeApi was signed in with; null while no sign-in has
        /// succeeded, so the next call tries again.
        /// </summary>
        private string _activeConnection;

        public CloudService(SettingsDatabase database, IDropboxCloudService dropboxCloudService, IMegaCloudService megaCloudService)
        {
            _database = database;
            _dropboxCloudService = dropboxCloudService;
            _megaCloudService = megaCloudService;
        }

        public Task<CloudKind?> GetCloudeKind()
        {
            return Task.FromResult(_database.Read<CloudKind?>(nameof(CloudKind)));
        }

        public Task SetCloudKind(CloudKind cloudKind)
        {
            _database.Write(nameof(CloudKind), cloudKind);
            return Task.CompletedTask;
        }

        public void UpdateFolder(string folderId)
        {
            // Only the folder id is known here, so the name is left empty; before the first
            // successful GetActiveCloudApi nothing happens.
            _activeApi?.UpdateFolderToWorkWith(new Folder(string.Empty, folderId));
        }

        public async Task<CloudApi> GetActiveCloudApi()
        {
            var cloudKind = await GetCloudeKind();
            FolderConnectionInfo connectionInfo;
            string connection;
            Func<Task<CloudClient>> signIn;
            if (cloudKind == CloudKind.Dropbox)
            {
                var dropbox = await _dropboxCloudService.GetConnectionInfo();
                connectionInfo = dropbox;
                connection = dropbox.AccessToken;
                signIn = () => _dropboxCloudService.GetTempApiClient(dropbox.AccessToken);
            }
            else if (cloudKind == CloudKind.Mega)
            {
                var mega = await _megaCloudService.GetConnectionInfo();
                connectionInfo = mega;
                connection = mega.Login + "\n" + mega.Password;
                signIn = () => _megaCloudService.GetTempApiClient(mega.Login, mega.Password);
            }
            else
            {
                return null;
            }

            // The kind prefix keeps keys of different providers apart: for Mega with login a and
            // password b the key is Mega, a and b joined by newlines, and changing any part forces
            // a new sign-in.
            connection = cloudKind + "\n" + connection;
            if (connection != _activeConnection)
            {
                _activeApi = (await signIn())?.CloudeApi;
                // A failed sign-in yields a null API and a null key, so the next call signs in
                // again.
                _activeConnection = _activeApi == null ? null : connection;
            }

            _activeApi?.UpdateFolderToWorkWith(new Folder(connectionInfo.FolderName, connectionInfo.FolderId));
            return _activeApi;
        }
    }
}
