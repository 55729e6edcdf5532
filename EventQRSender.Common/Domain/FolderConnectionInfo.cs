/*
 * Folder name and id shared by the Dropbox and Mega settings.
 */
namespace EventQRSender.Common.Domain
{
    public class FolderConnectionInfo
    {
        public string FolderName { get; set; }

        public string FolderId { get; set; }
    }
}
