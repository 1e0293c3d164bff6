/*
 * Wraps a task-returning delegate as an ICommand that can always execute. Execute casts the
 * parameter to T, awaits the delegate and logs any exception instead of rethrowing it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Serilog;

namespace SelreLin.Judge.ViewModel
{
    public class AsyncCommand : AsyncCommand<object>
    {
        public AsyncCommand(Func<Task> execute)
            : base(_ => execute())
        {
        }
    }

    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> _execute;

        public AsyncCommand(Func<T, Task> execute)
        {
            _execute = execute;
        }

        public AsyncCommand(Func<Task> execute) : this(_ => execute())
        {
        }

        public event EventHandler CanExecuteChanged;
        
        public bool CanExecute(object parameter) => true;

        public async void Execute(object parameter)
        {
            try
            {
                // A parameter that cannot be cast to T also ends up in the log, because the cast
                // runs inside the try.
                await _execute((T) parameter);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "Execute command");
            }
        }
    }
}
