namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Source used to discover machines
    /// </summary>
    public enum ScanOptionType
    {
        /// <summary>
        /// First member, so it is value zero and the default source.
        /// </summary>
        ActiveDirectory,
        IPRange,
        FileImport,
    }
}
