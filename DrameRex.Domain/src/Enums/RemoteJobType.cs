namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// Kind of remote task run on a machine.
    /// </summary>
    public enum RemoteJobType
    {
        /// <summary>Install the agent.</summary>
        Install,
        /// <summary>Remove the agent.</summary>
        UnInstall
    }
}
