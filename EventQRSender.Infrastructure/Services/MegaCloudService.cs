/*
 * Mega side of the connection settings: the base class stores the Mega connection, and this class
 * signs in with a login and password.
 */
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;

namespace EventQRSender.Infrastructure.Services
{
    public class MegaCloudService : ConnectionInfoService<MegaConectionInfo>, IMegaCloudService
    {
        public MegaCloudService(SettingsDatabase database) : base(database)
        {
        }

        public Task<CloudClient> GetTempApiClient(string login, string password)
        {
            // A rejected login gives null through SignIn.
            return SignIn(new MegaClient(new MegaClientSecret(login, password)));
        }
    }
}
