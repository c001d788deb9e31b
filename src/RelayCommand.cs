/*
 * Wraps a parameterless action as an ICommand that is always executable and ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace ELSjugend;

public class RelayCommand : ICommand
{
    private readonly Action _aktion;

    public RelayCommand(Action aktion)
    {
        _aktion = aktion;
    }

    /// <summary>
    /// Subscriptions are discarded because availability never changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _aktion();
}
