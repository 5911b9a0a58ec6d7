/*
 * Adapts an asynchronous delegate to WPF's ICommand, which has no task to return; the command is
 * enabled at all times.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Obnodex.Wpf.Commands
{
    /// <summary>
    /// Runs an asynchronous action with the command parameter and awaits it.
    /// </summary>
    public class RelayCommandAsync : ICommand
    {
        private readonly Func<object, Task> _execute;

        public RelayCommandAsync(Func<object, Task> execute)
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
            return true;
        }

        /// <summary>
        /// Execute must return void for ICommand, so the task is awaited here, and the binding's
        /// call returns as soon as the delegate first yields.
        /// </summary>
        public async void Execute(object parameter)
        {
            await _execute(parameter);
        }
    }
}
