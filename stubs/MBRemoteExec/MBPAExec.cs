// Stand-in for the maker's remote-execution library for Windows hosts (no registry serves it).
// No Windows host can be had: a target that is this machine gets the files copied into a work
// folder and the program run there as the current user; any other target fails with an exception.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace MBRemoteExec
{
    /// <summary>
    /// Copies files to a machine and runs a program there.
    /// </summary>
    public class MBPAExec : IDisposable
    {
        private string workFolder;

        /// <summary>
        /// Copies <see cref="RemoteParams.CopyFiles"/>, runs <see cref="RemoteParams.AppToExecute"/>
        /// and sets <see cref="RemoteParams.AppExitCode"/>.
        /// </summary>
        public void Execute(RemoteParams parameters)
        {
            if (!IsThisMachine(parameters.MachineName))
            {
                throw new InvalidOperationException($"Cannot reach {parameters.MachineName}: this stand-in runs programs on this machine only");
            }
            workFolder = Path.Combine(Path.GetTempPath(), "MBRemoteExec", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            foreach (var file in parameters.CopyFiles ?? new string[0])
            {
                var source = Path.Combine(parameters.LocalDataFolder ?? string.Empty, file);
                File.Copy(source, Path.Combine(workFolder, Path.GetFileName(source)), true);
                Log(parameters, $"Copied {source}");
            }

            var start = new ProcessStartInfo(Path.Combine(workFolder, parameters.AppToExecute), parameters.AppArgs ?? string.Empty)
            {
                WorkingDirectory = workFolder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) parameters.AppStdOutput?.WriteLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) parameters.AppStdError?.WriteLine(e.Data); };
                process.Start();
                Log(parameters, $"Started {start.FileName} {start.Arguments}");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                using (parameters.CancelToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                {
                    process.WaitForExit();
                }
                parameters.AppExitCode = parameters.CancelToken.IsCancellationRequested ? uint.MaxValue : unchecked((uint)process.ExitCode);
                Log(parameters, $"Exit code {parameters.AppExitCode}");
            }
        }

        private static bool IsThisMachine(string machineName)
        {
            if (string.Equals(machineName, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!IPAddress.TryParse(machineName?.Trim('[', ']'), out var address))
            {
                return false;
            }
            return IPAddress.IsLoopback(address) || Dns.GetHostAddresses(Dns.GetHostName()).Contains(address);
        }

        private static void Log(RemoteParams parameters, string message)
        {
            if (parameters.LogEnabled)
            {
                parameters.AppStdOutput?.WriteLine(message);
            }
        }

        /// <summary>
        /// Removes the work folder.
        /// </summary>
        public void Dispose()
        {
            if (workFolder != null && Directory.Exists(workFolder))
            {
                Directory.Delete(workFolder, true);
            }
        }
    }
}
