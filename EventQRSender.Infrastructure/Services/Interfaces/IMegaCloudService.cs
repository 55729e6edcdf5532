using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.Common.Domain;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    public interface IMegaCloudService : IConnectionInfoService<MegaConectionInfo>
    {
        /// <summary>
        /// A signed-in client, or null when the sign-in fails.
        /// </summary>
        Task<CloudClient> GetTempApiClient(string login, string password);
    }
}
