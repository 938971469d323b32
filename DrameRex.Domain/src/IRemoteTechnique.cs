using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// A way to install the agent on a machine and remove it.
    /// </summary>
    public interface IRemoteTechnique
    {
        /// <summary>Installs the agent; true on success.</summary>
        Task<bool> InstallToSingleTarget(ITargetMachine target, CancellationToken cancelToken, TextWriter output, TextWriter errorOutput);

        /// <summary>Removes the agent; true on success.</summary>
        Task<bool> UninstallFromSingleTarget(ITargetMachine target, CancellationToken cancelToken, TextWriter outPut, TextWriter errorOutput);
    }
}
