/*
 * Dropbox side of the connection settings: it stores the Dropbox connection through the base
 * class, signs in with an access token, and runs the browser sign-in that produces a new token.
 * AuthenticateWithOAuthAsync needs the app key and secret in the program's config file before it
 * is called.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dropbox.Api;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;
using CloudClient = EventQRSender.CloudStorage.CloudClients.CloudClient;
using DropboxClient = EventQRSender.CloudStorage.CloudClients.DropboxClient;

namespace EventQRSender.Infrastructure.Services
{
    public class DropboxCloudService : ConnectionInfoService<DropboxConnectionInfo>, IDropboxCloudService
    {
        public DropboxCloudService(SettingsDatabase database) : base(database)
        {
        }

        public Task<CloudClient> GetTempApiClient(string accessToken)
        {
            return SignIn(new DropboxClient(new DropboxClientSecret(accessToken)));
        }

        /// <summary>
        /// The code flow with a loopback redirect: the browser opens the authorisation page, which
        /// redirects to a listener on this machine with the code that is exchanged for the token.
        /// </summary>
        public async Task<string> AuthenticateWithOAuthAsync()
        {
            // Read from the config file itself, where the key dialog has just saved them.
            var settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
            var appKey = settings["DropboxAppKey"]?.Value;
            var appSecret = settings["DropboxAppSecret"]?.Value;
            if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))
                throw new InvalidOperationException("DropboxAppKey and DropboxAppSecret are not configured");

            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // HttpListener can bind that port for the redirect.
            var portListener = new TcpListener(IPAddress.Loopback, 0);
            portListener.Start();
            var redirectUri = "http://127.0.0.1:" + ((IPEndPoint) portListener.LocalEndpoint).Port + "/";
            portListener.Stop();

            // Random value sent with the request and compared on the redirect; a redirect without
            // the same value yields no code and a null result.
            var state = Guid.NewGuid().ToString("N");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                Process.Start(DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Code, appKey, redirectUri, state).ToString());

                // Waits for the single redirect request, so the method does not finish until the
                // browser comes back.
                var context = await listener.GetContextAsync();
                var code = context.Request.QueryString["state"] == state ? context.Request.QueryString["code"] : null;
                // The browser gets this page even when no code arrived, so its tab does not hang.
                var page = Encoding.UTF8.GetBytes("Dropbox sign-in is over, you can return to EventQRSender.");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                if (string.IsNullOrEmpty(code))
                    return null;

                // The code is exchanged with the same redirect URI that the authorisation request
                // used.
                return (await DropboxOAuth2Helper.ProcessCodeFlowAsync(code, appKey, appSecret, redirectUri)).AccessToken;
            }
        }
    }
}
