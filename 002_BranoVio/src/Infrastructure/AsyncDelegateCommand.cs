/*
 * Runs a parameterless action on the thread pool and refuses to start it again until the last run
 * has completed; WPF rechecks CanExecute whenever CommandManager suggests a requery.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BranoVio.Infrastructure
{
    /// <summary>Runs its action on a worker task; it cannot run again while the task runs.</summary>
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Action _execute;
        private Task _running;

        public AsyncDelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _running == null || _running.IsCompleted;
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                // A faulted task is not observed here, but once completed it still frees the
                // command.
                _running = Task.Run(_execute);
            }
        }
    }
}
