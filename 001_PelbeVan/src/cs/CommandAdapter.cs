/*
 * Adapts an ICommandBase to WPF's ICommand: CanExecute and Execute forward to the wrapped command,
 * and its CanExecuteChanged is re-raised with the adapter as sender so bound controls refresh.
 */
using ZendeRix.VM;
using System;
using System.Windows.Input;

namespace PelbeVan.cs
{
    public class CommandAdapter : ICommand
    {
        private readonly ICommandBase _command;
        public CommandAdapter(ICommandBase command)
        {
            _command = command;
            _command.CanExecuteChanged+= (s, e) => CanExecuteChanged?.Invoke(this, e);
        }

        public bool CanExecute(object parameter)
        {
            return _command.CanExecute(parameter);
        }
        public void Execute(object parameter)
        {
            _command.Execute(parameter);
        }
        public event EventHandler? CanExecuteChanged;

 

    }
}
