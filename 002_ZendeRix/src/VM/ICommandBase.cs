namespace ZendeRix.VM
{
    /// <summary>
    /// A command as the library defines it, free of WPF: the application wraps it in its own
    /// ICommand (CommandAdapter) to bind it.
    /// </summary>
    public interface ICommandBase
    {
        bool CanExecute(object parameter);
        void Execute(object parameter);
        event EventHandler CanExecuteChanged;
    }
}
