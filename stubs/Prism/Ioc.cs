// Stand-in for Prism's container provider over Unity and its dialog service. The dialog service
// opens the view model registered as IDialogAware under the dialog's name and hands it to User,
// whoever plays the user; the dialog is closed when User returns.
using System;
using Prism.Services.Dialogs;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    public class UnityContainerProvider : IContainerProvider
    {
        private readonly IUnityContainer _container;

        public UnityContainerProvider(IUnityContainer container)
        {
            _container = container;
        }

        public T Resolve<T>() => _container.Resolve<T>();
    }
}

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel
    }

    public interface IDialogParameters
    {
    }

    public class DialogParameters : IDialogParameters
    {
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public ButtonResult Result { get; }
    }

    public interface IDialogAware
    {
        event Action<IDialogResult> RequestClose;
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public class DialogService : IDialogService
    {
        private readonly IUnityContainer _container;

        public DialogService(IUnityContainer container)
        {
            _container = container;
        }

        public Action<IDialogAware> User { get; set; }

        /// <summary>
        /// Modal: returns after the dialog has closed, with None when it did not ask to close.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var dialog = _container.Resolve<IDialogAware>(name);
            IDialogResult result = new DialogResult(ButtonResult.None);
            dialog.RequestClose += closeResult =>
            {
                if (dialog.CanCloseDialog())
                    result = closeResult;
            };
            dialog.OnDialogOpened(parameters);
            User?.Invoke(dialog);
            dialog.OnDialogClosed();
            callback(result);
        }
    }
}
