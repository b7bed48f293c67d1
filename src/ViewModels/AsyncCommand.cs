/*
 * Wraps an async delegate as an ICommand that allows one run at a time, disabling itself and
 * raising CanExecuteChanged until the task ends or faults.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace ElneRel.ViewModels
{
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _action;
        private bool _running;
        public AsyncCommand(Func<Task> action) { _action = action; }
        public bool CanExecute(object parameter) => !_running;
        public async void Execute(object parameter)
        {
            // Re-entry is refused here; a fault from _action still passes through finally before
            // it rethrows from async void.
            if (_running) return;
            try
            {
                _running = true;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                await _action();
            }
            finally
            {
                _running = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler CanExecuteChanged;
    }
}
