using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventQRSender.Common.Domain;
using EventQRSender.CultureLocalization;
using EventQRSender.Example;
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.BackgroundService.Interfaces;
using EventQRSender.ViewModel.ViewModels;
using EventQRSender.ViewModel.ViewModels.Interfaces;
using Microsoft.Data.Sqlite;
using Prism.Services.Dialogs;
using Unity;
using Unity.Injection;
using Xunit;

namespace EventQRSender.Tests
{
    /// <summary>
    /// The screens resolved from the program's registrations, on a settings database of their own.
    /// </summary>
    public class ScreensTests
    {
        private readonly IUnityContainer _container = Program.CreateContainer();
        private readonly string _databasePath = Path.Combine(Accounts.NewLocalFolder(), "settings.sqlite");
        private readonly ISharedAppDataViewModel _shared;

        public ScreensTests()
        {
            // Registered after the program's registrations, so this path replaces the program's
            // database for everything resolved later.
            _container.RegisterSingleton<SettingsDatabase>(new InjectionConstructor(_databasePath));
            // The screens write their messages to this shared view model, which the tests read
            // after each command.
            _shared = _container.Resolve<ISharedAppDataViewModel>();
        }

        private static string Failed => Localization.GetResource("CloudLoginFailedMessage");

        private T Resolve<T>() => _container.Resolve<T>();

        private async Task StoreDropbox(string token, string folderId = null)
        {
            await Resolve<IDropboxCloudService>().UpdateConnectionInfo(new DropboxConnectionInfo {AccessToken = token, FolderId = folderId});
            await Resolve<ICloudService>().SetCloudKind(CloudKind.Dropbox);
        }

        private string AddHotFolder(params string[] fileNames)
        {
            var folder = Accounts.NewLocalFolder();
            foreach (var fileName in fileNames)
                File.WriteAllText(Path.Combine(folder, fileName), fileName);
            Resolve<SettingsDatabase>(); // creates the tables
            using (var connection = new SqliteConnection("Data Source=" + _databasePath))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // The path goes in as a parameter, so characters in the temp path need no
                // escaping.
                command.CommandText = "INSERT INTO HotFolder (FolderPath) VALUES ($path)";
                command.Parameters.AddWithValue("$path", folder);
                command.ExecuteNonQuery();
            }

            return folder;
        }

        /// <summary>
        /// Counts cancellations and resumptions in place of the real import service; it has no
        /// files and its rerun does nothing.
        /// </summary>
        private class CancelCounter : IFileImportBackgroundService
        {
            public int Cancelled, Continued;
            public IReadOnlyList<ImportFile> ImportFiles => new ImportFile[0];
            /// <summary>
            /// Task.FromResult completes at once; the post-increment only counts the call.
            /// </summary>
            public Task ContinueProcessingAsync() => Task.FromResult(Continued++);
            public void CancelAllTasks() => Cancelled++;
            public Task ClearStatusesAndRerunCurrentImport() => Task.CompletedTask;
        }

        [Fact]
        public async Task SettingsPage_OnLoad_ShowsTheStoredKindsScreen_AndCheckingTheOtherSwitches()
        {
            await StoreDropbox(Accounts.NewDropboxToken());
            var page = Resolve<CloudSettingsViewModel>();
            page.OnLoadCmd.Execute(null);
            // The command is not awaited, so the test waits for the Dropbox screen's folder to be
            // selected.
            Accounts.WaitUntil(() => (page.CloudStorageViewModel as DropboxCloudSettingsViewModel)?.SelectedFolder != null);
            Assert.Equal(CloudKind.Dropbox, page.CloudKind);
            Assert.True(page.DropboxIsChecked);

            page.MegaIsChecked = true;
            // Checking Mega swaps in the Mega screen and clears the Dropbox switch.
            Assert.IsType<MegaCloudSettingViewModel>(page.CloudStorageViewModel);
            Assert.False(page.DropboxIsChecked);
        }

        [Fact]
        public async Task SettingsPage_SwitchingProvider_CancelsTheShownOnesImports_WhichResumeWhenTheActiveOneIsShown()
        {
            var imports = new CancelCounter();
            // Registered before the page is resolved, so the page gets the counter instead of the
            // real import service.
            _container.RegisterInstance<IFileImportBackgroundService>(imports);
            await StoreDropbox(Accounts.NewDropboxToken());
            var page = Resolve<CloudSettingsViewModel>();

            page.DropboxIsChecked = true;
            // Checking the stored kind's switch resumes imports once.
            Accounts.WaitUntil(() => imports.Continued == 1);
            page.MegaIsChecked = true;
            Assert.Equal(1, imports.Cancelled);
            page.DropboxIsChecked = true;
            // Each switch cancels the imports, switching back to Dropbox included; imports then
            // resume because Dropbox is the active kind.
            Assert.Equal(2, imports.Cancelled);
            Accounts.WaitUntil(() => imports.Continued >= 2);
        }

        [Fact]
        public async Task DropboxScreen_OnLoad_RestoresTheConnection_OnlyWhileDropboxIsActive()
        {
            var token = Accounts.NewDropboxToken();
            Directory.CreateDirectory(Path.Combine(Accounts.Root, "dropbox", token, "Event"));
            await StoreDropbox(token, "/event");

            var screen = Resolve<DropboxCloudSettingsViewModel>();
            await screen.OnLoad();
            Assert.Equal(token, screen.AccessToken);
            Assert.Equal(new[] {"Root", "Event"}, screen.CloudFolders.Select(f => f.FolderName));
            Assert.Equal("/event", screen.SelectedFolder.FolderId);

            await Resolve<ICloudService>().SetCloudKind(CloudKind.Mega);
            var other = Resolve<DropboxCloudSettingsViewModel>();
            await other.OnLoad();
            Assert.Equal(token, other.AccessToken);
            // With Mega active, the token is still shown but no API or folder list is loaded.
            Assert.Null(other.CloudApi);
            Assert.Null(other.CloudFolders);
        }

        [Fact]
        public void DropboxScreen_LogIn_ShowsTheFailure_ThenListsTheFoldersWithRootSelected()
        {
            var screen = Resolve<DropboxCloudSettingsViewModel>();
            // Log-in stays disabled until a token is entered.
            Assert.False(screen.LogInCmd.CanExecute(null));
            screen.AccessToken = "no-such-token";
            screen.LogInCmd.Execute(null);
            // A refused token sets the localized failure message and leaves no API.
            Accounts.WaitUntil(() => _shared.InformationMessage == Failed);
            Assert.Null(screen.CloudApi);

            screen.AccessToken = Accounts.NewDropboxToken();
            screen.LogInCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder != null);
            // After a good sign-in the root is listed and selected under the name "Root", and the
            // success message replaces the failure.
            Assert.Equal("Root", screen.SelectedFolder.FolderName);
            Assert.Equal(Localization.GetResource("CloudLoginSuccessMessage"), _shared.InformationMessage);
        }

        [Fact]
        public void DropboxScreen_CreateFolder_SelectsTheNewFolder_AndIsRefusedForAListedName()
        {
            var screen = Resolve<DropboxCloudSettingsViewModel>();
            screen.AccessToken = Accounts.NewDropboxToken();
            screen.LogInCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder != null);

            screen.NewFolderName = "ROOT";
            // A name matching a listed folder regardless of case is refused: "ROOT" clashes with
            // "Root", and later "event" with "Event".
            Assert.False(screen.CreateFolderCmd.CanExecute(null));
            screen.NewFolderName = "Event";
            screen.CreateFolderCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder.FolderName == "Event");
            Assert.Equal(new[] {"Root", "Event"}, screen.CloudFolders.Select(f => f.FolderName));
            Assert.True(Directory.Exists(Path.Combine(Accounts.Root, "dropbox", screen.AccessToken, "Event")));
            screen.NewFolderName = "event";
            Assert.False(screen.CreateFolderCmd.CanExecute(null));

            Directory.Delete(Path.Combine(Accounts.Root, "dropbox", screen.AccessToken), true);
            screen.NewFolderName = "Other";
            screen.CreateFolderCmd.Execute(null);
            Accounts.WaitUntil(() => _shared.InformationMessage == "invalid_access_token");
        }

        [Fact]
        public async Task DropboxScreen_Apply_StoresTheConnection_MakesDropboxActive_AndImports()
        {
            // Mega is stored first, so Apply has to switch the kind to Dropbox.
            await Resolve<ICloudService>().SetCloudKind(CloudKind.Mega);
            AddHotFolder("a.jpg");
            var imports = Resolve<IFileImportBackgroundService>();
            var screen = Resolve<DropboxCloudSettingsViewModel>();
            screen.AccessToken = Accounts.NewDropboxToken();
            Directory.CreateDirectory(Path.Combine(Accounts.Root, "dropbox", screen.AccessToken, "Event"));
            screen.LogInCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder != null);
            // Last is the Event folder, as the root is listed first.
            screen.SelectedFolder = screen.CloudFolders.Last();

            screen.ApplyNewConnectionCmd.Execute(null);
            // Apply starts the import, which uploads the hot folder's a.jpg into the chosen
            // folder.
            Accounts.WaitUntil(() => imports.ImportFiles.Any(f => f.IsImported));
            Assert.Equal(CloudKind.Dropbox, await Resolve<ICloudService>().GetCloudeKind());
            var stored = await Resolve<IDropboxCloudService>().GetConnectionInfo();
            Assert.Equal(new[] {screen.AccessToken, "/event"}, new[] {stored.AccessToken, stored.FolderId});
            Assert.Equal("/event/a.jpg", imports.ImportFiles.Single().WebPath);

            screen.SelectedFolder = screen.CloudFolders.First();
            screen.ApplyNewConnectionCmd.Execute(null);
            // Applying the root retargets the single import entry to "/a.jpg", and the root is
            // stored with an empty folder id.
            Accounts.WaitUntil(() => imports.ImportFiles.Single().WebPath == "/a.jpg");
            Assert.Equal("", (await Resolve<IDropboxCloudService>().GetConnectionInfo()).FolderId);
        }

        [Fact]
        public async Task MegaScreen_LogsIn_CreatesAFolder_Applies_AndIsRestoredOnLoad()
        {
            AddHotFolder("a.jpg");
            var login = Accounts.NewMegaLogin("secret");
            var screen = Resolve<MegaCloudSettingViewModel>();
            screen.Login = login;
            screen.Password = "wrong";
            screen.LogInCmd.Execute(null);
            // A wrong password shows the same failure message as on Dropbox and leaves no API.
            Accounts.WaitUntil(() => _shared.InformationMessage == Failed);
            Assert.Null(screen.CloudApi);

            screen.Password = "secret";
            screen.LogInCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder?.FolderName == "Root");
            screen.NewFolderName = "Event";
            screen.CreateFolderCmd.Execute(null);
            Accounts.WaitUntil(() => screen.SelectedFolder.FolderName == "Event");
            screen.ApplyNewConnectionCmd.Execute(null);
            var imports = Resolve<IFileImportBackgroundService>();
            Accounts.WaitUntil(() => imports.ImportFiles.Any(f => f.IsImported));
            Assert.Equal(CloudKind.Mega, await Resolve<ICloudService>().GetCloudeKind());
            Assert.True(File.Exists(Path.Combine(Accounts.Root, "mega", login, "Event", "a.jpg")));

            var restored = Resolve<MegaCloudSettingViewModel>();
            await restored.OnLoad();
            // A fresh screen's OnLoad reads login, password and folder back from the stored
            // connection.
            Assert.Equal(new[] {login, "secret", "Event"}, new[] {restored.Login, restored.Password, restored.SelectedFolder.FolderName});
        }

        [Fact]
        public void KeyDialog_SavesKeyAndSecretToTheConfig_OnlyWhenBothAreFilled()
        {
            Accounts.ClearDropboxKeys();
            // Resolved by the same name the dialog service uses to open it.
            var dialog = (DropboxOAuthSetupViewModel) _container.Resolve<IDialogAware>("DropboxOAuthSetupDialogView");
            IDialogResult closed = null;
            dialog.RequestClose += result => closed = result;
            try
            {
                dialog.AppKey = "key";
                dialog.AppSecret = "";
                Assert.False(dialog.SaveCommand.CanExecute(null));
                var changes = 0;
                // Subscribed only now, so the earlier AppKey and AppSecret changes are not
                // counted.
                dialog.SaveCommand.CanExecuteChanged += (sender, e) => changes++;
                dialog.AppSecret = "secret";
                // Filling the secret raises CanExecuteChanged exactly once.
                Assert.Equal(1, changes);
                Assert.True(dialog.SaveCommand.CanExecute(null));

                dialog.SaveCommand.Execute(null);
                // Save closes the dialog with OK and writes both values to the exe's config file.
                Assert.Equal(ButtonResult.OK, closed.Result);
                var settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
                Assert.Equal(new[] {"key", "secret"}, new[] {settings["DropboxAppKey"].Value, settings["DropboxAppSecret"].Value});
                dialog.CancelCommand.Execute(null);
                Assert.Equal(ButtonResult.Cancel, closed.Result);
            }
            finally
            {
                // Clearing again keeps the saved keys from reaching other tests, which read the
                // same config file.
                Accounts.ClearDropboxKeys();
            }
        }

        /// <summary>
        /// After OK the sign-in runs again with the saved keys as far as opening the browser, which
        /// Process.Start cannot do on Mono.
        /// </summary>
        [Fact]
        public void DropboxScreen_OAuthWithoutKeys_OpensTheKeyDialog_AndTriesAgainAfterOk()
        {
            Accounts.ClearDropboxKeys();
            var opened = 0;
            var commandThread = Thread.CurrentThread;
            ((DialogService) Resolve<IDialogService>()).User = dialog =>
            {
                Assert.Same(commandThread, Thread.CurrentThread);
                opened++;
                var keys = (DropboxOAuthSetupViewModel) dialog;
                keys.AppKey = "key";
                keys.AppSecret = "secret";
                // Saving closes the dialog with OK, after which the screen tries the sign-in again
                // with the new keys.
                keys.SaveCommand.Execute(null);
            };
            try
            {
                Resolve<DropboxCloudSettingsViewModel>().OAuthLoginCmd.Execute(null);
                Accounts.WaitUntil(() => _shared.InformationMessage != null);
                // One opening shows that the retry with saved keys does not open the dialog again.
                Assert.Equal(1, opened);
                // The retry ends in the screen's OAuth error message.
                Assert.StartsWith("Ошибка OAuth аутентификации", _shared.InformationMessage);
            }
            finally
            {
                Accounts.ClearDropboxKeys();
            }
        }

        [Fact]
        public async Task FileImport_UploadsWhatIsNotImported_FromAvailableHotFolders_AndReruns()
        {
            var imports = Resolve<IFileImportBackgroundService>();
            var hotFolder = AddHotFolder("a.jpg");
            // The second hot folder is deleted before processing, so only a.jpg's folder can be
            // read.
            Directory.Delete(AddHotFolder("gone.txt"), true);
            await imports.ContinueProcessingAsync();
            // With no cloud kind stored, processing imports nothing and lists no files.
            Assert.Empty(imports.ImportFiles);

            var token = Accounts.NewDropboxToken();
            await StoreDropbox(token);
            await imports.ContinueProcessingAsync();
            var imported = imports.ImportFiles.Single();
            Assert.True(imported.IsImported);
            // With no folder stored, the file goes to the account's root as "/a.jpg" and gets a
            // cloud id.
            Assert.Equal("/a.jpg", imported.WebPath);
            Assert.NotNull(imported.Id);

            var cloudFile = Path.Combine(Accounts.Root, "dropbox", token, "a.jpg");
            File.Delete(cloudFile);
            File.WriteAllText(Path.Combine(hotFolder, "b.txt"), "b");
            await imports.ContinueProcessingAsync();
            Assert.Equal(new[] {"a.jpg", "b.txt"}, imports.ImportFiles.Where(f => f.IsImported).Select(f => f.Name).OrderBy(n => n));
            // A file already marked imported is not uploaded again even though its cloud copy is
            // gone; only the new b.txt is.
            Assert.False(File.Exists(cloudFile));

            await imports.ClearStatusesAndRerunCurrentImport();
            // Clearing the statuses and rerunning uploads a.jpg again.
            Assert.True(File.Exists(cloudFile));
        }
    }
}
