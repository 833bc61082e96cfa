using System.Windows.Input;

namespace AIFileAssistant.App.ViewModels;

/// <summary>
/// An <see cref="ICommand"/> implementation that bridges WPF command bindings to delegate methods.
/// </summary>
public class RelayCommand : ICommand
{
    /// <summary>
    /// _canExecute is null when no predicate was given, which makes the command always executable.
    /// </summary>
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    /// <summary>
    /// Initializes a command backed by delegates that handle command parameters.
    /// </summary>
    /// <param name="execute">The action invoked when the command executes.</param>
    /// <param name="canExecute">The optional predicate that determines whether the command can execute.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="execute"/> is <see langword="null"/>.</exception>
    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Initializes a command backed by parameterless delegates.
    /// </summary>
    /// <param name="execute">The action invoked when the command executes.</param>
    /// <param name="canExecute">The optional predicate that determines whether the command can execute.</param>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged
    {
        // Subscriptions go to the WPF CommandManager, so CanExecute is re-queried only on its
        // requery passes. No explicit raise method exists.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter) => _execute(parameter);
}
