/*
 * Awaitable counterpart of ActionCommand: it has the same enabled flag and the same
 * CanExecuteChanged raising, but Action returns a Task that Execute awaits.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class AsyncCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public IDispatcher Dispatcher { get; set; }

        private bool executionEnabled = true;
        public bool ExecutionEnabled
        {
            get
            {
                return executionEnabled;
            }
            set
            {
                if (executionEnabled != value)
                {
                    executionEnabled = value;
                    RaiseCanExecuteChangeEvent();
                }
            }
        }

        public Func<Task> Action { get; set; }

        public bool CanExecute(object parameter)
        {
            return executionEnabled;
        }

        /// <summary>
        /// ICommand needs a void Execute, so this method is async void. An exception from Action
        /// therefore surfaces on the caller's synchronization context rather than at the code that
        /// invoked Execute.
        /// </summary>
        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        /// <summary>
        /// Callers that need to wait, or to see failures, call this method directly. A disabled
        /// command completes with an empty task instead of running Action.
        /// </summary>
        public async Task ExecuteAsync(object parameter)
        {
            if (executionEnabled)
                await Action();
            else
                await Task.Run(() => { });
        }

        private void RaiseCanExecuteChangeEvent()
        {
            if (Dispatcher != null)
            {
                Dispatcher.Invoke(() => InternalRaiseEvent());
            }
            else
            {
                InternalRaiseEvent();
            }
        }

        private void InternalRaiseEvent()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
