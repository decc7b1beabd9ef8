/*
 * Extends ICommand with an awaitable ExecuteAsync returning bool, and redeclares CanExecute with
 * new.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.Models;

public interface IAsyncCommand : ICommand
{
    Task<bool> ExecuteAsync(object parameter);
    new bool CanExecute(object parameter);
}
