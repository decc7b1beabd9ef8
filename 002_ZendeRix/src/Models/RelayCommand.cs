using System.Windows.Input;

namespace ZendeRix.Models
{
    /// <summary>
    /// An ICommand over a handler that takes the command parameter. With no canExecute the
    /// command can always run. WPF asks again whether it can run whenever input changes.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>A handler that does not look at the parameter.</summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => (execute ?? throw new ArgumentNullException(nameof(execute)))(), canExecute == null ? null : _ => canExecute())
        {
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter)) _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A command whose parameter is a T. A parameter of another type reaches the handler as
    /// default(T); one that converts (a number given as text) is converted first.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        internal static T Cast(object parameter)
        {
            if (parameter is T t) return t;
            if (parameter == null) return default;
            try
            {
                var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (parameter is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    return (T)Convert.ChangeType(parameter, target, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
            }
            return default;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast(parameter));

        public void Execute(object parameter)
        {
            var p = Cast(parameter);
            if (_canExecute == null || _canExecute(p)) _execute(p);
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A command with two parameters, passed as an object[] of two (what a MultiBinding gives) or
    /// as a tuple.
    /// </summary>
    public class RelayCommand<T1, T2> : ICommand
    {
        private readonly Action<T1, T2> _execute;
        private readonly Func<T1, T2, bool> _canExecute;

        public RelayCommand(Action<T1, T2> execute, Func<T1, T2, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        private static (T1, T2) Split(object parameter) => parameter switch
        {
            object[] a => (a.Length > 0 ? RelayCommand<T1>.Cast(a[0]) : default, a.Length > 1 ? RelayCommand<T2>.Cast(a[1]) : default),
            Tuple<T1, T2> t => (t.Item1, t.Item2),
            ValueTuple<T1, T2> v => v,
            _ => (RelayCommand<T1>.Cast(parameter), default),
        };

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null) return true;
            var (a, b) = Split(parameter);
            return _canExecute(a, b);
        }

        public void Execute(object parameter)
        {
            var (a, b) = Split(parameter);
            if (_canExecute == null || _canExecute(a, b)) _execute(a, b);
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
