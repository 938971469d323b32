using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;

namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Represents an instance of an object that can do the heavy machine tasks, uninstall, deploy, discovery, etc
    /// </summary>
    public interface IDeployHost : INotifyPropertyChanged
    {
        /// <summary>
        /// Is the host ready, agent/installer binary, etc.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Uninstall on machines
        /// </summary>
        Task Uninstall(NetworkCredViewModel vm, IEnumerable<EndpointMachineViewModel> machines);

        /// <summary>
        /// Deploy to machines
        /// </summary>
        Task Deploy(NetworkCredViewModel vm, IEnumerable<EndpointMachineViewModel> machines);
    }
}
