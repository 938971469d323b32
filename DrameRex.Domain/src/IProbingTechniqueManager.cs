using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// Queues machines from sources and probes them.
    /// </summary>
    public interface IProbingTechniqueManager : IDetectSoftware
    {
        /// <summary>True while machines are queued or probed.</summary>
        bool IsProbing { get; }

        /// <summary>Collects the source's machines and probes them; machineFound gets each one.</summary>
        Task BeginProbing(ISource sourceToProbe, Action<ITargetMachine> machineFound);

        /// <summary>Turns agent detection on or off, with the credentials it uses.</summary>
        void SetSoftwareDetection(bool doDetectEndPointSoftware, NetworkCredential detectionCredentials = null);

        /// <summary>Cancels running probes and empties the queue.</summary>
        void ClearProbes();

        /// <summary>Resets the machines and probes them again.</summary>
        Task RequeueMachines(IEnumerable<ITargetMachine> machines);

        /// <summary>Stops starting new probes.</summary>
        void PauseProbing();

        /// <summary>Starts probes again.</summary>
        void ResumeProbing();
    }
}
