namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Interface for upgrade view model used for UI related actions
    /// </summary>
    public interface IUpgradeViewModel
    {
        void ResetWizardAndShowHome();

        void DisplayLastPage();

        void ResetWizard();
    }


}
