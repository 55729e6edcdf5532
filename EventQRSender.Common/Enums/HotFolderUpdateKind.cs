/*
 * Marks a hot folder as added or removed; zero means Added.
 */
namespace EventQRSender.Common.Enums
{
    public enum HotFolderUpdateKind
    {
        Added = 0,
        Removed = 1,
    }
}
