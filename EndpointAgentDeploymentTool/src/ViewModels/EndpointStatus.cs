namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Enumeration to represent the various discovery or probe statuses
    /// Members are sortable in this order
    /// </summary>
    public enum EndpointStatus
    {
        /// <summary>
        /// Default status - typically not chosen when creating new endpoint. 
        /// </summary>
        All,
        /// <summary>
        /// May or may not have been scanned for the first time - last action against the machine was a queue
        /// </summary>
        QueuedForProbing,
        /// <summary>
        /// Currently being processed by the probe engine
        /// </summary>
        Probing,
        /// <summary>
        /// The probe determined the machine is offline
        /// </summary>
        Offline,
        /// <summary>
        /// The probe determined the machine is online
        /// </summary>
        Online,
        /// <summary>
        /// The probe was cancelled - the cancelled machines will have the same status prior to cancelling
        /// </summary>
        Cancelled
    }
}
