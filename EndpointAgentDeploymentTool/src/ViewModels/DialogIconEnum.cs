/*
 * Icon choices for dialogs; SiriusUpdater uses Processing for its update dialog.
 */
namespace EndpointAgentDeploymentTool.ViewModels
{
    public enum DialogIconEnum
    {
        Processing,
        Warning,
        Success
    }
}
