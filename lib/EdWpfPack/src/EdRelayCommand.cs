/*
 * Wraps a delegate as a WPF ICommand. Executing runs the delegate with the command parameter, and
 * an optional predicate decides availability, which WPF asks again whenever CommandManager raises
 * RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace EdWpfPack
{
    /// <summary>
    /// Команда, выполняющая переданное действие
    /// </summary>
    public class EdRelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public EdRelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }
}
