// Stand-in for Prism's BindableBase, DelegateCommand and the navigation interface that the view
// models implement.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the field and raises PropertyChanged; false when the value is unchanged.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _executeMethod;
        private readonly Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
        {
        }

        /// <summary>
        /// Null delegates are stored here without a check, while Prism's DelegateCommand throws
        /// ArgumentNullException for them.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod;
            _canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecuteMethod();

        public void Execute(object parameter) => _executeMethod();

        /// <summary>
        /// Raises CanExecuteChanged whenever the owner of the property, as in () => Name, reports
        /// that the property changed.
        /// </summary>
        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            // Only a single property read straight off a captured object is handled here; Prism
            // also follows nested property paths such as () => Model.Name.
            var property = (MemberExpression) propertyExpression.Body;
            var owner = (INotifyPropertyChanged) ((ConstantExpression) property.Expression).Value;
            owner.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == property.Member.Name)
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            };
            return this;
        }
    }
}

namespace Prism.Regions
{
    public class NavigationContext
    {
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
    }
}
