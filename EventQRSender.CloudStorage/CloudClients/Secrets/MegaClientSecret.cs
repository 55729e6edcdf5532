/*
 * Holds the MEGA account login and password that MegaClient signs in with. Both are fixed at
 * construction.
 */
namespace EventQRSender.CloudStorage.CloudClients.Secrets
{
    public class MegaClientSecret
    {
        public MegaClientSecret(string login, string password)
        {
            Login = login;
            Password = password;
        }

        public string Login { get; private set; }
        public string Password { get; private set; }
    }
}
