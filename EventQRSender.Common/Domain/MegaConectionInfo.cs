/*
 * Mega login and password added to the inherited folder name and id.
 */
namespace EventQRSender.Common.Domain
{
    public class MegaConectionInfo : FolderConnectionInfo
    {
        public string Login { get; set; }

        public string Password { get; set; }
    }
}
