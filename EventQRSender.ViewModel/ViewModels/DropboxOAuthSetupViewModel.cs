/*
 * Dialog view model for entering the Dropbox app key and secret that OAuth login needs. Both
 * values are preloaded from appSettings. Save writes them to the executable's configuration file
 * and closes with OK, which makes the settings view model retry the login; Cancel closes with
 * Cancel. Save is enabled only when both fields are non-empty.
 */
using EventQRSender.ViewModel.Interfaces;
using EventQRSender.ViewModel.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Unity;

namespace EventQRSender.ViewModel.ViewModels
{
    public class DropboxOAuthSetupViewModel : BindableBase, IDialogAware
    {
        private string _appKey;
        private string _appSecret;
        /// <summary>
        /// Window caption shown by the dialog host.
        /// </summary>
        private string _title = "Настройка Dropbox OAuth";

        [Dependency]
        public IApplicationTaskUtility _applicationTaskUtility;

        public string AppKey 
        { 
            get => _appKey; 
            set => SetProperty(ref _appKey, value); 
        }

        public string AppSecret 
        { 
            get => _appSecret; 
            set => SetProperty(ref _appSecret, value); 
        }

        public string Title 
        { 
            get => _title; 
            set => SetProperty(ref _title, value); 
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand OpenDropboxConsoleCommand { get; }

        /// <summary>
        /// Missing settings become empty strings, which keeps Save disabled until both values are
        /// typed.
        /// </summary>
        public DropboxOAuthSetupViewModel()
        {
            SaveCommand = new DelegateCommand(ExecuteSave, CanExecuteSave)
                .ObservesProperty(() => AppKey)
                .ObservesProperty(() => AppSecret);
            CancelCommand = new DelegateCommand(ExecuteCancel);
            OpenDropboxConsoleCommand = new DelegateCommand(ExecuteOpenDropboxConsole);

            // Загружаем существующие настройки
            AppKey = ConfigurationManager.AppSettings["DropboxAppKey"] ?? "";
            AppSecret = ConfigurationManager.AppSettings["DropboxAppSecret"] ?? "";
        }

        /// <summary>
        /// Each key is added when absent and overwritten otherwise. RefreshSection makes later
        /// reads of ConfigurationManager.AppSettings in this process see the new values instead of
        /// the cached section.
        /// </summary>
        private void ExecuteSave()
        {
            try
            {
                // Сохраняем в конфигурацию
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings["DropboxAppKey"] == null)
                    config.AppSettings.Settings.Add("DropboxAppKey", AppKey);
                else
                    config.AppSettings.Settings["DropboxAppKey"].Value = AppKey;
                if (config.AppSettings.Settings["DropboxAppSecret"] == null)
                    config.AppSettings.Settings.Add("DropboxAppSecret", AppSecret);
                else
                    config.AppSettings.Settings["DropboxAppSecret"].Value = AppSecret;
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                // Закрываем диалог с результатом OK
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                // The dialog stays open and tells that nothing was stored.
                _applicationTaskUtility.ShowInformationMessage(
                    "Не удалось сохранить ключи Dropbox: " + ex.Message,
                    InformationKind.Error);
            }
        }

        private bool CanExecuteSave()
        {
            return !string.IsNullOrEmpty(AppKey) && !string.IsNullOrEmpty(AppSecret);
        }

        /// <summary>
        /// Closing with Cancel makes the caller stop retrying OAuth login.
        /// </summary>
        private void ExecuteCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Opens the Dropbox developer apps page, where a key and secret can be created.
        /// </summary>
        private void ExecuteOpenDropboxConsole()
        {
            Process.Start("https://www.dropbox.com/developers/apps");
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog can always be closed, whether or not anything was saved.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// No parameters are read; the values come from configuration in the constructor.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
