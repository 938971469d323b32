namespace DrameRex.Business.Wrappers
{
    /// <summary>
    /// Defines a wrapper around the .Net ServiceController class
    /// </summary>
    public interface IServiceControllerWrapper
    {
        /// <summary>
        /// Get installed services
        /// </summary>
        /// <param name="machineName">Machine name to get services from</param>
        /// <returns>List of services installed on <paramref name="machineName"/></returns>
        IServiceControllerWrapper[] GetServices(string machineName);

        /// <summary>
        /// Name of installed service
        /// </summary>
        string ServiceName { get; }
    }
}
