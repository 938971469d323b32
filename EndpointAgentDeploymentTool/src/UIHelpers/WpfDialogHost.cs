/*
 * Shows WPF windows modally over a fixed owner window. A null dialog returns null, and otherwise
 * the result of ShowDialog is returned.
 */
using System.Windows;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    public class WpfDialogHost : IDialogHost
    {
        private readonly Window owner;

        public WpfDialogHost(Window owner)
        {
            this.owner = owner;
        }

        public bool? ShowDialog(Window dialogToShow)
        {
            if (dialogToShow == null)
            {
                return null;
            }

            dialogToShow.Owner = owner;
            return dialogToShow.ShowDialog();
        }
    }
}
