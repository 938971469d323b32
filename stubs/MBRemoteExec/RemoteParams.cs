// Stand-in for the maker's remote-execution library for Windows hosts (no registry serves it):
// what MBRemoteTechnique hands to MBPAExec.Execute, and the exit code it reads back.
using System.IO;
using System.Net;
using System.Threading;

namespace MBRemoteExec
{
    /// <summary>
    /// One remote run: the files to copy, the program to start and where its output goes.
    /// </summary>
    public class RemoteParams
    {
        /// <summary>Target machine (host name or IP address).</summary>
        public string MachineName { get; set; }

        /// <summary>Account to run under on the target.</summary>
        public NetworkCredential Credentials { get; set; }

        /// <summary>Program to start, relative to the folder the files are copied into.</summary>
        public string AppToExecute { get; set; }

        /// <summary>Command-line arguments of the program.</summary>
        public string AppArgs { get; set; }

        /// <summary>Files copied to the target before the run.</summary>
        public string[] CopyFiles { get; set; }

        /// <summary>Folder that relative names in <see cref="CopyFiles"/> are taken from.</summary>
        public string LocalDataFolder { get; set; }

        /// <summary>Receives the program's standard output.</summary>
        public TextWriter AppStdOutput { get; set; }

        /// <summary>Receives the program's standard error.</summary>
        public TextWriter AppStdError { get; set; }

        /// <summary>Stops the run when cancelled.</summary>
        public CancellationToken CancelToken { get; set; }

        /// <summary>When set, each step of the run is written to <see cref="AppStdOutput"/>.</summary>
        public bool LogEnabled { get; set; }

        /// <summary>Exit code of the program; uint.MaxValue when it did not run to its end.</summary>
        public uint AppExitCode { get; set; } = uint.MaxValue;
    }
}
