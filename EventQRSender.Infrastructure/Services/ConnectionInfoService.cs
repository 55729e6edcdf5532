/*
 * Base for the per-provider services: it stores one provider's connection as JSON in the Setting
 * table under the connection type's name, for example MegaConectionInfo, and gives subclasses a
 * sign-in helper that turns a rejected login into null.
 */
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;

namespace EventQRSender.Infrastructure.Services
{
    /// <summary>
    /// Keeps one provider's connection in the Setting table under the name of its type.
    /// </summary>
    public abstract class ConnectionInfoService<TConnectionInfo> : IConnectionInfoService<TConnectionInfo>
        where TConnectionInfo : FolderConnectionInfo, new()
    {
        private readonly SettingsDatabase _database;

        protected ConnectionInfoService(SettingsDatabase database)
        {
            _database = database;
        }

        public Task<TConnectionInfo> GetConnectionInfo()
        {
            // Read gives null for a missing key, so callers always get an object, with empty
            // fields before anything is stored.
            return Task.FromResult(_database.Read<TConnectionInfo>(typeof(TConnectionInfo).Name) ?? new TConnectionInfo());
        }

        public Task UpdateConnectionInfo(TConnectionInfo connectionInfo)
        {
            _database.Write(typeof(TConnectionInfo).Name, connectionInfo);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Read-modify-write: the other stored fields are kept and only FolderId changes.
        /// </summary>
        public async Task UpdateFolderId(string folderId)
        {
            var connectionInfo = await GetConnectionInfo();
            connectionInfo.FolderId = folderId;
            await UpdateConnectionInfo(connectionInfo);
        }

        /// <summary>
        /// Only LoginFailedException becomes null; any other failure from Login reaches the caller.
        /// </summary>
        protected static async Task<CloudClient> SignIn(CloudClient client)
        {
            try
            {
                await client.Login();
                return client;
            }
            catch (LoginFailedException)
            {
                return null;
            }
        }
    }
}
