using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// Holds the installers and deploys the agent to machines (or removes it).
    /// </summary>
    public interface IDeploymentTechniqueManager : INotifyPropertyChanged
    {
        /// <summary>Raised when the application has to close (e.g. to update).</summary>
        event EventHandler ApplicationShutdownRequired;

        /// <summary>True once the installers are there.</summary>
        bool IsReady { get; }

        /// <summary>Ports the deployment uses, probed during discovery.</summary>
        IEnumerable<int> ProbedPorts { get; }

        /// <summary>Deploy to Windows through WMI only.</summary>
        bool WMIOnly { get; set; }

        /// <summary>Installs the agent on the target.</summary>
        Task<RemoteTechniqueResult> TryDeployToTarget(ITargetMachine target, CancellationToken cancelToken);

        /// <summary>Removes the agent from the target.</summary>
        Task<RemoteTechniqueResult> TryUninstallFromTarget(ITargetMachine target, CancellationToken cancelToken);
    }
}
