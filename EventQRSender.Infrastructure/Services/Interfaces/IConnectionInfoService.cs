using System.Threading.Tasks;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    /// <summary>
    /// One provider's stored connection and folder.
    /// </summary>
    public interface IConnectionInfoService<TConnectionInfo>
    {
        /// <summary>
        /// The stored connection; an empty one when nothing is stored.
        /// </summary>
        Task<TConnectionInfo> GetConnectionInfo();

        Task UpdateConnectionInfo(TConnectionInfo connectionInfo);

        Task UpdateFolderId(string folderId);
    }
}
