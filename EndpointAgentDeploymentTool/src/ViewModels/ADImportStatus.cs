/*
 * Progress of an Active Directory import, from None to Success or Error.
 */
namespace EndpointAgentDeploymentTool.ViewModels
{
    public enum ADImportStatus
    {
        None,
        Processing,
        Success,
        Error
    }
}
