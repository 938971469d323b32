namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Simple interface for view model host to tell container views which screen to display
    /// </summary>
    public interface INavHost
    {
        /// <summary>
        /// Callers name the target screen by enum value and the host picks the view.
        /// </summary>
        void ChangeScreen(CurrentScreenEnum newScreen);
        void SignOut();
    }
}
