/*
 * Wraps an asynchronous delegate as an ICommand that can always execute, so a button can start the
 * task without waiting for it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BelveRa;

public class SimpleAsyncCommand : ICommand
{
    private readonly Func<Task> execute;

    public SimpleAsyncCommand(Func<Task> execute)
    {
        this.execute = execute;
    }

    /// <summary>
    /// Handlers are ignored, since CanExecute never changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public async void Execute(object? parameter)
    {
        await this.execute();
    }
}
