/*
 * Registers the program's services in the Unity container. Services that hold state, such as the
 * signed-in API in CloudService or the file list in FileImportBackgroundService, are singletons,
 * so every screen sees the same instance.
 */
using EventQRSender.Infrastructure.Database;
using EventQRSender.Infrastructure.Services;
using EventQRSender.Infrastructure.Services.Interfaces;
using EventQRSender.ViewModel.BackgroundService;
using EventQRSender.ViewModel.BackgroundService.Interfaces;
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.Utilities;
using EventQRSender.ViewModel.ViewModels;
using EventQRSender.ViewModel.ViewModels.Interfaces;
using Prism.Services.Dialogs;
using Unity;
using Unity.Injection;

namespace EventQRSender.ViewModel
{
    /// <summary>
    /// The program's registrations in the container, shared classes as one instance. The host
    /// registers Prism's IContainerProvider and IDialogService; the screens resolve as they are.
    /// </summary>
    public static class Bootstrapper
    {
        public static void RegisterTypes(IUnityContainer container)
        {
            // The path is read once, at registration, and passed as the constructor's string
            // argument; the file and tables are created when the singleton is first resolved.
            container.RegisterSingleton<SettingsDatabase>(new InjectionConstructor(SettingsDatabase.ConfiguredPath));
            container.RegisterSingleton<ICloudService, CloudService>();
            container.RegisterSingleton<IDropboxCloudService, DropboxCloudService>();
            container.RegisterSingleton<IMegaCloudService, MegaCloudService>();
            container.RegisterSingleton<IHotFolderService, HotFolderService>();
            container.RegisterSingleton<ISharedAppDataViewModel, SharedAppDataViewModel>();
            container.RegisterSingleton<IApplicationTaskUtility, ApplicationTaskUtility>();
            container.RegisterSingleton<IFileImportBackgroundService, FileImportBackgroundService>();
            // Named registration, so the Dropbox OAuth dialog's view model can be resolved by that
            // name.
            container.RegisterType<IDialogAware, DropboxOAuthSetupViewModel>("DropboxOAuthSetupDialogView");
        }
    }
}
