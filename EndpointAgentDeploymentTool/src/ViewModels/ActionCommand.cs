/*
 * ICommand whose enabled state is a settable flag and whose Execute runs a parameterless Action.
 * Changing the flag raises CanExecuteChanged, marshalled through an optional dispatcher.
 */
using System;
using System.Windows.Input;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class ActionCommand : ICommand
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
                // Setting the same value again raises nothing.
                if (executionEnabled != value)
                {
                    executionEnabled = value;
                    RaiseCanExecuteChangeEvent();
                }
            }
        }
        public Action Action { get; set; }
        public bool CanExecute(object parameter)
        {
            return executionEnabled;
        }

        public void Execute(object parameter)
        {
            // The parameter is ignored. Action must be set before an enabled command is executed.
            if (executionEnabled)
                Action();
        }

        private void RaiseCanExecuteChangeEvent()
        {
            if (Dispatcher != null)
            {
                // Runs the raise through the dispatcher so bound controls update on its thread.
                // Without a dispatcher, the event fires on the caller's thread.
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
