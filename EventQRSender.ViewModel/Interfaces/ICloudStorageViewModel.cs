using System.Threading.Tasks;
using EventQRSender.Common.Domain;

namespace EventQRSender.ViewModel.Interfaces
{
    /// <summary>
    /// A provider's settings screen, shown by the cloud settings page.
    /// </summary>
    public interface ICloudStorageViewModel
    {
        CloudKind CloudKind { get; }

        /// <summary>
        /// Restores the stored connection and folder list.
        /// </summary>
        Task OnLoad();
    }
}
