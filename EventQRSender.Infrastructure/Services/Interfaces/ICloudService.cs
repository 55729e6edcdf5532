using System.Threading.Tasks;
using EventQRSender.CloudStorage.FileAPIs;
using EventQRSender.Common.Domain;

namespace EventQRSender.Infrastructure.Services.Interfaces
{
    public interface ICloudService
    {
        /// <summary>
        /// The stored kind of cloud storage, or null when none is stored.
        /// </summary>
        Task<CloudKind?> GetCloudeKind();

        Task SetCloudKind(CloudKind cloudKind);

        /// <summary>
        /// Moves the active connection to the folder at once.
        /// </summary>
        void UpdateFolder(string folderId);

        /// <summary>
        /// The signed-in CloudApi of the stored kind, working in its stored folder; null when no kind
        /// is stored or the sign-in fails.
        /// </summary>
        Task<CloudApi> GetActiveCloudApi();
    }
}
