using System.Reflection;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Facts about the running application that are written to the log.
    /// </summary>
    public class ApplicationInfo
    {
        /// <summary>
        /// The assembly version of the application, e.g. "1.2.0.0".
        /// </summary>
        public string ApplicationVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }
}
