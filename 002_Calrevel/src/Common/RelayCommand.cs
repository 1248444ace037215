/*
 * Wraps an action and an optional predicate as a WPF ICommand. Execute forwards the parameter to
 * the action, and CanExecute asks the predicate, or returns true when there is none.
 */
using System;
using System.Windows.Input;
using FENVAVEL.Logging;

namespace Calrevel.Common
{
    public class RelayCommand : ICommand
    {
        #region Fields

        readonly Action<object> execute;
        readonly Predicate<object> canExecute;

        #endregion // Fields

        #region Constructors

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
            
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Refusing a null action here means Execute never has to check for one, while a null
            // predicate is allowed.
            if (execute == null)
                throw new ArgumentNullException("execute", "The execute parameter is required for a new relay command");

            this.execute = execute;
            this.canExecute = canExecute;
        }

        #endregion // Constructors

        #region ICommand Members

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return canExecute == null ? true : canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers subscribe to WPF's static RequerySuggested event, so WPF decides when bound
            // controls ask CanExecute again.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        #endregion // ICommand Members
    }
}
