/*
 * Wraps delegates as a WPF ICommand. Execute forwards to the required action and CanExecute to the
 * optional predicate. Re-evaluation is driven by CommandManager's global requery signal.
 */
using System.Windows.Input;

namespace DalviRo.BWICExtractor.UI;

/// <summary>Minimal ICommand implementation.</summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute    = execute    ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object?    parameter) => _execute(parameter);
}
