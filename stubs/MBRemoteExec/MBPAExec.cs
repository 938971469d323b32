// Stand-in for the maker's remote-execution library for Windows hosts (no registry serves it).
// No Windows host can be had here: it runs nothing and fails for every target with that reason.
using System;

namespace MBRemoteExec
{
    /// <summary>
    /// Copies files to a machine and runs a program there.
    /// </summary>
    public class MBPAExec : IDisposable
    {
        /// <summary>
        /// Throws for every target: no Windows host can be reached.
        /// </summary>
        public void Execute(RemoteParams parameters)
        {
            throw new InvalidOperationException($"Cannot reach {parameters.MachineName}: no Windows host can be had for this stand-in");
        }

        /// <summary>
        /// Nothing to free.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
