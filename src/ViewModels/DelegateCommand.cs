/*
 * ICommand adapter that forwards CanExecute and Execute to delegates after casting the parameter
 * to T. Without a predicate, the command can always execute.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace mibelia.ViewModels
{

    public class DelegateCommand<T> : ICommand where T : class
    {
        private readonly Predicate<T> _canExecute;
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute) : this(execute, null)
        { }

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the parameter is not a T, while a null
        /// parameter passes through.
        /// </summary>
        public bool CanExecute(object parameter) {
            if (_canExecute == null)
                return true;
            return _canExecute((T)parameter);
        }

        public void Execute(object parameter) {
            _execute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Runs on the UI thread through Invoke, so any thread may call it. Besides raising its own
        /// event, it asks CommandManager to requery all commands.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                CommandManager.InvalidateRequerySuggested();
            });
        }
    }
}
