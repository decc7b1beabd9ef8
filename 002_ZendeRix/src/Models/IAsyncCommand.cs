using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.Models;

public interface IAsyncCommand : ICommand
{
    Task<bool> ExecuteAsync(object parameter);

    // ICommand.CanExecute is sync, so we don't define another CanExecuteAsync
    bool CanExecute(object parameter);
}
