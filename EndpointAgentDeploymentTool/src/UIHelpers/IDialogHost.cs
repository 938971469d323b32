/*
 * Shows a window as a dialog and returns its nullable result.
 */
using System.Windows;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    public interface IDialogHost
    {
        bool? ShowDialog(Window dialogToShow);
    }
}
