namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Filter views for viewing objects in Endpoints or Machines listview
    /// </summary>
    public enum FilterView
    {
        /// <summary>
        /// All objects - shows everything
        /// </summary>
        All,
        /// <summary>
        /// Filter view to show only objects waiting to be processed
        /// </summary>
        Queued,
        /// <summary>
        /// Filter view to show only objects currently being processed
        /// </summary>
        Running,
        /// <summary>
        /// Filter view to show only objects that have been processed successfully
        /// </summary>
        Success,
        /// <summary>
        /// Filter view to show objects that have been processed, and completed with errors
        /// </summary>
        Failed,
        /// <summary>
        /// Filter view to show objects in a cancelled state
        /// </summary>
        Cancelled
    }
}
