/*
 * Wraps an execute delegate and an optional predicate as an ICommand; without a predicate
 * CanExecute is always true. The event is not tied to CommandManager.RequerySuggested, so a
 * binding rechecks the predicate only when RaiseCanExecuteChanged runs.
 */
using System;
using System.Windows.Input;

namespace Statistics.ViewModel
{
    /// <summary>
    /// A command that runs a delegate; CanExecuteChanged is raised by its owner.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
