namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Represents the state of a remote agent task
    /// </summary>
    public enum RemoteTaskState
    {
        Queued,
        Running,
        /// <summary>
        /// No success or failure member, so a task's outcome is not held in this state.
        /// </summary>
        Completed,
    }
}
