using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.Common.Domain;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    public interface IMegaCloudService
    {
        /// <summary>
        /// The stored connection; an empty one when nothing is stored.
        /// </summary>
        Task<MegaConectionInfo> GetConnectionInfo();

        Task UpdateConnectionInfo(MegaConectionInfo connectionInfo);

        Task UpdateFolderId(string folderId);

        /// <summary>
        /// A signed-in client, or null when the sign-in fails.
        /// </summary>
        Task<CloudClient> GetTempApiClient(string login, string password);
    }
}
