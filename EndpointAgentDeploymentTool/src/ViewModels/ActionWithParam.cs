using System;
using System.Windows.Input;

namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Passes its parameter to the action. It can execute whenever an action was given, and never
    /// raises CanExecuteChanged.
    /// </summary>
    public class ActionWithParam<T>:ICommand
    {
        private Action<T> viewAction;

        public event EventHandler CanExecuteChanged;

        //Constructor
        public ActionWithParam(Action<T> myAction)
        {
            viewAction = myAction;
        }

        public bool CanExecute(object parameter)
        {
            if (viewAction != null)
                return true;
            else 
                return false;
        }

        public void Execute(object parameter)
        {
            //parameter must be cast back to the type we're going to use in the action (eg: string or a datacontext)
            if (parameter != null && parameter is T)
            {
                viewAction((T)parameter);
            }
            else
            {
                viewAction(default(T));
            }
            
        }
    }
}
