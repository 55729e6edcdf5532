using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.FileAPIs;
using Xunit;

// The stand-ins read their settings from the environment, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventQRSender.Tests
{
    /// <summary>
    /// Makes stand-in accounts in a temp folder of its own.
    /// </summary>
    internal static class Accounts
    {
        /// <summary>
        /// A new GUID per run keeps each run's accounts apart from those of earlier runs.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "eventqrsender-tests-" + Guid.NewGuid().ToString("N"));

        static Accounts()
        {
            Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", Path.Combine(Root, "dropbox"));
            Environment.SetEnvironmentVariable("MEGA_STUB_ROOT", Path.Combine(Root, "mega"));
        }

        public static string NewDropboxToken()
        {
            var token = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Root, "dropbox", token));
            return token;
        }

        public static string NewMegaLogin(string password)
        {
            var login = Guid.NewGuid().ToString("N") + "@example.com";
            Directory.CreateDirectory(Path.Combine(Root, "mega", login));
            File.WriteAllText(Path.Combine(Root, "mega", login + ".password"), password);
            return login;
        }

        public static CloudClient NewClient(string provider)
        {
            // Any provider name other than "Dropbox" gives a Mega client, whose password is
            // "secret".
            return provider == "Dropbox"
                ? (CloudClient) new DropboxClient(new DropboxClientSecret(NewDropboxToken()))
                : new MegaClient(new MegaClientSecret(NewMegaLogin("secret"), "secret"));
        }

        public static async Task<CloudApi> SignIn(string provider)
        {
            var client = NewClient(provider);
            await client.Login();
            return client.CloudeApi;
        }

        public static string NewLocalFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, "local", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Empties the Dropbox app key and secret in the config file, where the key dialog saves them
        /// (Mono saves no removal there).
        /// </summary>
        public static void ClearDropboxKeys()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var key in new[] {"DropboxAppKey", "DropboxAppSecret"})
                if (config.AppSettings.Settings[key] != null)
                    config.AppSettings.Settings[key].Value = string.Empty;
            // Modified mode writes only the settings that changed.
            config.Save(ConfigurationSaveMode.Modified);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, then checks once more, so a
            // condition never met fails the test.
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
