/*
 * MEGA implementation of CloudClient. Login signs in with the stored credentials and exposes a
 * MegaApi bound to the optional folder, and Logout ends that session.
 */
using CG.Web.MegaApiClient;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.CloudStorage.FileAPIs;
using System.Threading.Tasks;

namespace EventQRSender.CloudStorage.CloudClients
{
    public class MegaClient : CloudClient
    {
        private readonly MegaClientSecret _megaClientSecret;
        private readonly Folder _folder;
        private MegaApiClient _client;
        public override CloudApi CloudeApi { get; protected internal set; }

        public MegaClient(MegaClientSecret megaClientSecret, Folder folder = null)
        {
            _megaClientSecret = megaClientSecret;
            _folder = folder;
        }

        public override async Task Login()
        {
            try
            {
                _client = new MegaApiClient();
                // The login call runs synchronously, so the returned task is already complete when
                // it ends. Any error, such as wrong credentials, becomes a LoginFailedException.
                _client.Login(_megaClientSecret.Login, _megaClientSecret.Password);
                CloudeApi = new MegaApi(_client, _folder);
            }
            catch (System.Exception e)
            {
                throw new LoginFailedException(e);
            }
        }

        public override Task Logout()
        {
            // Login must have run first, since _client is only assigned there.
            _client.Logout();
            return Task.CompletedTask;
        }
    }
}
