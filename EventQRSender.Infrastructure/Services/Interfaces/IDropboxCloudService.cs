using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.Common.Domain;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    public interface IDropboxCloudService : IConnectionInfoService<DropboxConnectionInfo>
    {
        /// <summary>
        /// A signed-in client, or null when the sign-in fails.
        /// </summary>
        Task<CloudClient> GetTempApiClient(string accessToken);

        /// <summary>
        /// Signs in through the browser and returns the access token. Throws
        /// InvalidOperationException while the app key or secret is not configured.
        /// </summary>
        Task<string> AuthenticateWithOAuthAsync();
    }
}
