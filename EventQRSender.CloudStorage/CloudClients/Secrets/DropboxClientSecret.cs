/*
 * Holds the Dropbox access token that DropboxClient hands to the SDK at login. It is read-only
 * after construction.
 */
namespace EventQRSender.CloudStorage.CloudClients.Secrets
{
    public class DropboxClientSecret
    {
        public string AccessToken { get; private set; }

        public DropboxClientSecret(string accessToken)
        {
            AccessToken = accessToken;
        }
    }
}
