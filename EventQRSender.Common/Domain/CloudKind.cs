/*
 * Names the cloud storage choices; None is zero, the enum's default.
 */
namespace EventQRSender.Common.Domain
{
    public enum CloudKind
    {
        None = 0,
        Mega = 1,
        Dropbox = 2
    }
}
