/*
 * A console driver for the program. With library as the first word it calls the cloud client API
 * directly on one local file. With any other first word it builds the same Unity container as the
 * app, resolves the cloud settings page and executes its commands as the bindings would. Screens
 * watches the page only through ISharedAppDataViewModel, and Run and Settle poll its IsBusy flag
 * so that a command's background work ends before the next step reads the page.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel;
using EventQRSender.ViewModel.BackgroundService.Interfaces;
using EventQRSender.ViewModel.ViewModels;
using EventQRSender.ViewModel.ViewModels.Interfaces;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Unity;

namespace EventQRSender.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // At least one argument is needed, since args[0] is read unguarded. The rest of the
            // arguments, without that first word, go to the chosen mode.
            if (args[0] == "library")
                await Library(args.Skip(1).ToArray());
            else
                await Screens(args.Skip(1).ToArray());
        }

        /// <summary>
        /// The host's part, as the App does it: the container, Prism's container provider and dialog
        /// service, then the program's registrations.
        /// </summary>
        public static IUnityContainer CreateContainer()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IContainerProvider>(new UnityContainerProvider(container));
            // The dialog service is the concrete DialogService, so Screens can cast the resolved
            // IDialogService back to it and set its User callback.
            container.RegisterInstance<IDialogService>(new DialogService(container));
            Bootstrapper.RegisterTypes(container);
            return container;
        }

        /// <summary>
        /// load; dropbox TOKEN FOLDER; mega LOGIN PASSWORD FOLDER; oauth KEY SECRET: the cloud
        /// settings page driven as its bindings and the user would drive it.
        /// </summary>
        private static async Task Screens(string[] args)
        {
            var container = CreateContainer();
            var shared = container.Resolve<ISharedAppDataViewModel>();
            ((INotifyPropertyChanged) shared).PropertyChanged += (sender, e) =>
            {
                // Only message changes are printed. The kind is read at that moment, so it is
                // whatever InformationKind holds when the message is set.
                if (e.PropertyName == nameof(shared.InformationMessage))
                    Console.WriteLine("Message (" + shared.InformationKind + "): " + shared.InformationMessage);
            };
            ((DialogService) container.Resolve<IDialogService>()).User = dialog =>
            {
                // The callback plays the user in the Dropbox OAuth setup dialog, with args[1] and
                // args[2] as key and secret. A dialog of any other type fails this cast.
                var keys = (DropboxOAuthSetupViewModel) dialog;
                Console.WriteLine("Dialog: " + keys.Title);
                keys.AppKey = args[1];
                keys.AppSecret = args[2];
                keys.SaveCommand.Execute(null);
            };

            var page = container.Resolve<CloudSettingsViewModel>();
            // Loading first shows what the page holds before anything is changed. With load as the
            // mode, nothing is changed after this.
            Run(page.OnLoadCmd, shared);
            Console.WriteLine("Restored kind: " + page.CloudKind);
            if (args[0] != "load")
            {
                // Dropbox is checked for both dropbox and oauth, and only mega checks the Mega
                // box. Settle then waits for any work that the switch starts.
                page.MegaIsChecked = args[0] == "mega";
                page.DropboxIsChecked = args[0] != "mega";
                Settle(shared);
                // This is dynamic because the storage view model differs by cloud kind and its
                // members are bound at run time. A member that the current screen lacks throws
                // when it is reached.
                dynamic screen = page.CloudStorageViewModel;
                if (args[0] == "oauth")
                {
                    Run(screen.OAuthLoginCmd, shared);
                }
                else
                {
                    if (args[0] == "mega")
                    {
                        screen.Login = args[1];
                        screen.Password = args[2];
                    }
                    else
                    {
                        screen.AccessToken = args[1];
                    }

                    Run(screen.LogInCmd, shared);
                    // The folder is always the last argument: for dropbox TOKEN FOLDER it is
                    // args[2], and for mega LOGIN PASSWORD FOLDER it is args[3].
                    var folderName = args[args.Length - 1];
                    screen.NewFolderName = folderName;
                    // If creating is disabled, an existing folder whose name matches ignoring case
                    // is selected instead. With several matches the last one wins, and with none
                    // the selection stays as it was.
                    if (screen.CreateFolderCmd.CanExecute(null))
                        Run(screen.CreateFolderCmd, shared);
                    else if (screen.CloudFolders != null)
                        foreach (var folder in screen.CloudFolders)
                            if (folder.FolderName.ToLower() == folderName.ToLower())
                                screen.SelectedFolder = folder;
                    Run(screen.ApplyNewConnectionCmd, shared);
                }
            }

            var shown = (dynamic) page.CloudStorageViewModel;
            // The page may hold no storage view model, so both it and its folder list are
            // null-checked.
            if (shown?.CloudFolders != null)
            {
                foreach (var folder in shown.CloudFolders)
                    Console.WriteLine("Folder: " + folder.FolderName);
                Console.WriteLine("Selected: " + shown.SelectedFolder?.FolderName);
            }

            Console.WriteLine("Stored kind: " + await container.Resolve<ICloudService>().GetCloudeKind());
            foreach (var file in container.Resolve<IFileImportBackgroundService>().ImportFiles)
                Console.WriteLine("Import: " + file.LocalPath + (file.IsImported ? " imported to " + file.WebPath : " not imported"));
        }

        private static void Run(ICommand command, ISharedAppDataViewModel shared)
        {
            // A disabled command is reported and skipped without waiting, so the following steps
            // run on the page as it stands.
            if (!command.CanExecute(null))
            {
                Console.WriteLine("The command is disabled");
                return;
            }

            command.Execute(null);
            Settle(shared);
        }

        /// <summary>
        /// Waits until the screens have stopped being busy.
        /// </summary>
        private static void Settle(ISharedAppDataViewModel shared)
        {
            do
            {
                // The sleep comes before the first check, so that work a command has just started
                // gets 300 ms to raise IsBusy. The loop then polls every 300 ms until IsBusy is
                // false.
                Thread.Sleep(300);
            } while (shared.IsBusy);
        }

        /// <summary>
        /// dropbox TOKEN FOLDER FILE, or mega LOGIN PASSWORD FOLDER FILE: the library's jobs on one file.
        /// </summary>
        private static async Task Library(string[] args)
        {
            // Any first word other than dropbox makes a Mega client, with login and password taken
            // from args[1] and args[2].
            var client = args[0] == "dropbox"
                ? (CloudClient) new DropboxClient(new DropboxClientSecret(args[1]))
                : new MegaClient(new MegaClientSecret(args[1], args[2]));
            // Folder and file are the last two arguments in both forms. For example, dropbox tok
            // Photos a.jpg gives Photos and a.jpg.
            var folderName = args[args.Length - 2];
            var localFile = args[args.Length - 1];
            try
            {
                await client.Login();
            }
            catch (LoginFailedException exception)
            {
                // A failed login prints its message and inner cause and ends the run. Other
                // exceptions pass out of Main.
                Console.WriteLine(exception.Message + ": " + exception.InnerException?.Message);
                return;
            }

            var api = client.CloudeApi;
            // The folder is matched by exact, case-sensitive name, or created if none matches. It
            // is then made the working folder before the uploads and lookups below, several of
            // which take only the file name.
            var folder = (await api.GetAllFolders()).FirstOrDefault(f => f.Name == folderName) ?? await api.CreateFolder(folderName);
            api.UpdateFolderToWorkWith(folder);
            Console.WriteLine("Folder: " + folder.Name + " (" + folder.Id + ")");

            var name = Path.GetFileName(localFile);
            using (var stream = File.OpenRead(localFile))
                await api.UploadAsync(stream, name, new Progress<int>(p => Console.WriteLine("Uploaded " + p + "%")));
            foreach (var file in await api.GetFiles(true))
                Console.WriteLine("File: " + file.Name + " photo=" + file.IsPhoto + " video=" + file.IsVideo);

            var found = await api.GetFileByName(name);
            Console.WriteLine("Found: " + found.Name + " at " + found.WebPath);
            using (var preview = File.Create(localFile + ".preview"))
                await api.GetPreview(found.WebPath, preview);
            Console.WriteLine("Preview: " + new FileInfo(localFile + ".preview").Length + " bytes in " + localFile + ".preview");
            Console.WriteLine("Created link: " + await api.CreateSharedLink(name));
            Console.WriteLine("Shared link: " + await api.GetSharedLink(found.WebPath));
            var space = await api.GetSpaceInfo();
            Console.WriteLine("Space: " + space.Item1 + " of " + space.Item2 + " bytes used");

            var downloaded = new MemoryStream();
            await api.DownloadAsync(found.WebPath, downloaded, new Progress<int>(p => Console.WriteLine("Downloaded " + p + "%")));
            // The download goes to memory and is compared byte for byte with the local file.
            Console.WriteLine("Downloaded " + downloaded.Length + " bytes, same as sent: " + downloaded.ToArray().SequenceEqual(File.ReadAllBytes(localFile)));
            await api.DeleteAsync(name);
            // The name is looked up again after deleting, and true means the file was still found.
            Console.WriteLine("Deleted; found afterwards: " + (await api.GetFileByName(name) != null));
        }
    }
}
