/*
 * Wraps a delegate as an ICommand, with an optional predicate deciding whether it may run.
 * Handlers added to CanExecuteChanged are not stored, so subscribers are never notified.
 */
using System;
using System.Windows.Input;
using ObmeNo.AppInfo;
using ObmeNo.Log;

namespace ObmeNo
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null) { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action throws here, at construction, rather than on the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate, the command counts as always executable.
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
