/*
 * Lists the stored hot folders, copying each into a new HotFolder whose IsAvailable is worked out
 * when the call runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;

namespace EventQRSender.Infrastructure.Services
{
    public class HotFolderService : IHotFolderService
    {
        private readonly SettingsDatabase _database;

        public HotFolderService(SettingsDatabase database)
        {
            _database = database;
        }

        public Task<IList<HotFolder>> GetHotFolders()
        {
            // Directory.Exists is false for a missing or unreachable path, and for a null or empty
            // one.
            return Task.FromResult<IList<HotFolder>>(_database.GetHotFolders().Select(folder => new HotFolder
            {
                Id = folder.Id,
                FolderPath = folder.FolderPath,
                IsAvailable = Directory.Exists(folder.FolderPath)
            }).ToList());
        }
    }
}
