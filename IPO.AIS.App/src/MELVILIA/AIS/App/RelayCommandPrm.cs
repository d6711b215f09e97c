/*
 * Wraps a delegate as a WPF ICommand that takes a parameter, with an optional predicate deciding
 * whether it is enabled.
 */
using System;
using System.Windows.Input;

namespace MELVILIA.AIS.App;

public class RelayCommandPrm : ICommand
{
    private readonly Action<object> _action;
    private readonly Func<object, bool> canExecute;

    public RelayCommandPrm(Action<object> action, Func<object, bool> canExecute = null)
    {
        _action = action;
        this.canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        // Handlers are attached to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute
        // on its own triggers rather than on a call from this class.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter)
    {
        return canExecute == null || canExecute(parameter);
    }

    public void Execute(object parameter)
    {
        _action(parameter);
    }
}
