/*
 * Checks the settings database and the cloud services built on it: the stored cloud kind and
 * per-provider connection info, temporary signed-in clients, and the active CloudApi chosen from
 * what is stored. Each test gets a settings file of its own in a fresh local folder.
 * NewCloudService builds CloudService on the same database as the Dropbox and Mega services it
 * wraps, so all three see the same stored values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services;
using Xunit;

namespace EventQRSender.Tests
{
    public class InfrastructureTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts on an empty settings
        /// file.
        /// </summary>
        private readonly SettingsDatabase _database = new SettingsDatabase(Path.Combine(Accounts.NewLocalFolder(), "settings.sqlite"));

        private CloudService NewCloudService(SettingsDatabase database)
        {
            return new CloudService(database, new DropboxCloudService(database), new MegaCloudService(database));
        }

        [Fact]
        public async Task KindAndConnections_AreStored_AndReadBackByANewInstanceOnTheSameFile()
        {
            var path = Path.Combine(Accounts.NewLocalFolder(), "settings.sqlite");
            var database = new SettingsDatabase(path);
            Assert.Null(await NewCloudService(database).GetCloudeKind());
            // With nothing stored, the kind is null and the connection info is an object whose
            // token is null, not a null object.
            Assert.Null((await new DropboxCloudService(database).GetConnectionInfo()).AccessToken);

            await NewCloudService(database).SetCloudKind(CloudKind.Mega);
            await new DropboxCloudService(database).UpdateConnectionInfo(new DropboxConnectionInfo {AccessToken = "token", FolderId = "/a"});
            // UpdateFolderId changes only the folder id: the token stored just before survives,
            // and "/a" becomes "/b".
            await new DropboxCloudService(database).UpdateFolderId("/b");
            // The password with an apostrophe checks that such a value is written and read back
            // intact.
            await new MegaCloudService(database).UpdateConnectionInfo(new MegaConectionInfo {Login = "me", Password = "it's", FolderId = "x"});

            // A second SettingsDatabase on the same path shows the values reached the file, not
            // only memory.
            var reopened = new SettingsDatabase(path);
            Assert.Equal(CloudKind.Mega, await NewCloudService(reopened).GetCloudeKind());
            var dropbox = await new DropboxCloudService(reopened).GetConnectionInfo();
            Assert.Equal(new[] {"token", "/b"}, new[] {dropbox.AccessToken, dropbox.FolderId});
            var mega = await new MegaCloudService(reopened).GetConnectionInfo();
            Assert.Equal(new[] {"me", "it's", "x"}, new[] {mega.Login, mega.Password, mega.FolderId});
        }

        [Fact]
        public async Task TempClients_AreSignedIn_OrNullWhenTheSignInFails()
        {
            var dropbox = await new DropboxCloudService(_database).GetTempApiClient(Accounts.NewDropboxToken());
            Assert.NotNull(await dropbox.CloudeApi.GetAllFolders());
            // A failed sign-in gives null instead of throwing.
            Assert.Null(await new DropboxCloudService(_database).GetTempApiClient("no-such-token"));

            var login = Accounts.NewMegaLogin("secret");
            var mega = await new MegaCloudService(_database).GetTempApiClient(login, "secret");
            Assert.NotNull(await mega.CloudeApi.GetAllFolders());
            Assert.Null(await new MegaCloudService(_database).GetTempApiClient(login, "wrong"));
        }

        [Fact]
        public async Task ActiveCloudApi_FollowsTheStoredKind_AndUpdateFolder()
        {
            var cloudService = NewCloudService(_database);
            Assert.Null(await cloudService.GetActiveCloudApi());

            var token = Accounts.NewDropboxToken();
            var setup = (await new DropboxCloudService(_database).GetTempApiClient(token)).CloudeApi;
            var first = await setup.CreateFolder("First");
            var second = await setup.CreateFolder("Second");
            setup.UpdateFolderToWorkWith(second);
            // The file goes into Second while First is stored as the connection's folder, so the
            // two can be told apart.
            await setup.UploadAsync(new MemoryStream(new byte[1]), "in-second.txt");
            await new DropboxCloudService(_database).UpdateConnectionInfo(new DropboxConnectionInfo {AccessToken = token, FolderId = first.Id});
            await cloudService.SetCloudKind(CloudKind.Dropbox);

            var dropbox = await cloudService.GetActiveCloudApi();
            Assert.Empty(await dropbox.GetFiles());
            // UpdateFolder switches the working folder of the API already handed out, which then
            // lists Second's file.
            cloudService.UpdateFolder(second.Id);
            Assert.Equal("in-second.txt", (await dropbox.GetFiles()).Single().Name);
            // With nothing changed, the same cached instance comes back.
            Assert.Same(dropbox, await cloudService.GetActiveCloudApi());

            await new MegaCloudService(_database).UpdateConnectionInfo(new MegaConectionInfo {Login = Accounts.NewMegaLogin("secret"), Password = "secret"});
            await cloudService.SetCloudKind(CloudKind.Mega);
            var mega = await cloudService.GetActiveCloudApi();
            Assert.NotSame(dropbox, mega);
            Assert.Empty(await mega.GetFiles());

            await new MegaCloudService(_database).UpdateConnectionInfo(new MegaConectionInfo {Login = "nobody", Password = "secret"});
            // Storing a login with no account makes the next call give null, so the earlier Mega
            // instance is not handed back.
            Assert.Null(await cloudService.GetActiveCloudApi());
        }

        [Fact]
        public async Task OAuth_WithoutAppKeyAndSecret_ThrowsInvalidOperation()
        {
            Accounts.ClearDropboxKeys();
            // The keys are cleared first because another test may have saved them to the shared
            // config file.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new DropboxCloudService(_database).AuthenticateWithOAuthAsync());
        }
    }
}
