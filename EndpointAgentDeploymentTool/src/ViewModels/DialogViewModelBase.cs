/*
 * Base for dialog view models: a nullable DialogResult that announces every assignment, and an OK
 * command that sets it to true.
 */
using DrameRex.Domain;
using System.Windows.Input;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class DialogViewModelBase : NotifyPropertyChangedBase
    {
        private bool? dialogResult;

        public bool? DialogResult
        {
            get => dialogResult;
            set
            {
                // There is no equality check, so assigning the same value again still notifies.
                dialogResult = value;
                OnPropertyChanged(nameof(DialogResult));
            }
        }

        public ICommand OKCommand { get; private set; }

        public DialogViewModelBase()
        {
            this.OKCommand = new ActionCommand { Action = () => { this.DialogResult = true; } };
        }
    }
}
