/*
 * Marks a shown message as reporting success or an error.
 */
namespace EventQRSender.ViewModel.Models
{
    public enum InformationKind
    {
        Success,
        Error
    }
}
