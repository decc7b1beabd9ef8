using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.Models
{
    /// <summary>
    /// An ICommand over an async handler. While the handler runs the command reports it cannot
    /// execute, so a double click does not start it twice; an exception from the handler is shown,
    /// not thrown into the dispatcher.
    /// </summary>
    public class RelayCommandAsync : IAsyncCommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private bool _isExecuting;

        public RelayCommandAsync(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>True while the handler runs.</summary>
        public bool IsExecuting
        {
            get => _isExecuting;
            private set
            {
                _isExecuting = value;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

        public bool CanExecute(object parameter) => !_isExecuting && (_canExecute == null || _canExecute(parameter));

        /// <summary>Runs the handler; false when it could not start or failed.</summary>
        public async Task<bool> ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
                return false;
            IsExecuting = true;
            try
            {
                await _execute(parameter);
                return true;
            }
            catch (Exception ex)
            {
                if (cs.MessageBox2._currentService != null)
                    cs.MessageBox2._currentService.ShowE(ex.Message);
                else
                    System.Diagnostics.Debug.WriteLine(ex);
                return false;
            }
            finally
            {
                IsExecuting = false;
            }
        }

        public async void Execute(object parameter) => await ExecuteAsync(parameter);
    }

    /// <summary>The typed form: the command parameter is passed on as T (default when it is not a T).</summary>
    public class RelayCommandAsync<T> : RelayCommandAsync
    {
        public RelayCommandAsync(Func<T, Task> execute, Func<T, bool> canExecute = null)
            : base(p => execute(p is T t ? t : default),
                   canExecute == null ? null : p => canExecute(p is T t ? t : default))
        {
        }
    }
}
