/*
 * ICommand that runs a parameterless Action and asks an optional predicate whether it may run.
 */
using System;
using System.Windows.Input;

namespace MELVILIA.AIS.App
{
    public class RelayCommand : ICommand
    {
        private readonly Action _action = null;
        private readonly Func<object, bool> canExecute = null;

        public RelayCommand(Action action, Func<object, bool> canExecute = null)
        {
            this._action = action;
            this.canExecute = canExecute;
        }

        #region ICommand Members

        /// <summary>
        /// Subscriptions go to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute on
        /// its own requery events; the command never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            if (this.canExecute == null) return true;
            return this.canExecute(parameter);
        }

        /// <summary>
        /// The parameter is ignored.
        /// </summary>
        public void Execute(object parameter) => _action();

        #endregion
    }
}
