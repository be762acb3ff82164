// STAND-IN for DevExpress.Mvvm (not served here): change notification and commands.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, Expression<Func<T>> expression)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(expression);
            return true;
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
            => RaisePropertyChanged(((MemberExpression)expression.Body).Member.Name);

        protected void RaisePropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Re-queried whenever WPF's CommandManager suggests it.</summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Convert(parameter));

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute(Convert(parameter));
        }

        private static T Convert(object parameter) => parameter is T t ? t : default;
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }
    }
}
