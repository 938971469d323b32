/*
 * Shows one in-window modal dialog from its view model and dismisses it.
 */
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    public interface IModalHost
    {
        void DismissModal();
        void ShowModal(InWindowModalDialogViewModel viewModel);
    }
}
