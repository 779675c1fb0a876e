/*
 * Adapts delegates to WPF's ICommand. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF re-queries availability on its own. With no predicate
 * the command is always enabled.
 */
using System.Windows.Input;

namespace SignService.Model;

public class Command : ICommand
{
    Action<object> execute;
    Func<object, bool>? canExecute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public Command(Action<object> execute, Func<object, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return canExecute == null || canExecute(parameter);
    }

    public void Execute(object? parameter) { execute(parameter); }
}
