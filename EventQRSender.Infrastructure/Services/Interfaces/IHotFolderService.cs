using System.Collections.Generic;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    public interface IHotFolderService
    {
        /// <summary>
        /// The stored hot folders; IsAvailable tells whether the folder exists.
        /// </summary>
        Task<IList<HotFolder>> GetHotFolders();
    }
}
