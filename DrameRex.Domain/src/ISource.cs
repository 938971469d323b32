using System;
using System.Net;
using System.Threading.Tasks;

namespace DrameRex.Domain
{
    /// <summary>
    /// A source of target machines for probing.
    /// </summary>
    public interface ISource
    {
        /// <summary>
        /// How many machines are handed on at a time, when the source works in chunks.
        /// </summary>
        int? ChunkSize { get; set; }

        /// <summary>
        /// Upper limit of machines the source yields.
        /// </summary>
        int? DataCeiling { get; set; }

        /// <summary>
        /// Credentials used to read the source; null uses the current user.
        /// </summary>
        NetworkCredential CredentialsToUse { get; set; }

        /// <summary>
        /// Calls machineFound for each machine of the source.
        /// </summary>
        Task CollectMachines(Action<ITargetMachine> machineFound);
    }
}
