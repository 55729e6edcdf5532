/*
 * Dropbox folder details, adding an access token to the inherited name and id.
 */
namespace EventQRSender.Common.Domain
{
    public class DropboxConnectionInfo : FolderConnectionInfo
    {
        public string AccessToken { get; set; }
    }
}
