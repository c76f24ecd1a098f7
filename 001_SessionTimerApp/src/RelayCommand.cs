/*
 * ICommand that wraps an action and an optional condition. With no condition the command can
 * always run.
 */
using System;
using System.Windows.Input;

namespace SessionTimer.App;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Hooked to CommandManager.RequerySuggested, so WPF re-checks CanExecute on its own
        // requeries and the command never raises the event itself.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
