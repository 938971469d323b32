using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// One probe run on a machine, filling in what it learns.
    /// </summary>
    public interface IActiveProbingTechnique
    {
        /// <summary>Probes the machine.</summary>
        Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken);
    }
}
