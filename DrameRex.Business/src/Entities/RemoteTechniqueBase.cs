/*
 * Serves as the base for the deploy techniques. Subclasses supply install and uninstall for one
 * target and use the shared helpers here to run a local process, test whether a target is this
 * machine, and quote command-line arguments. TryLaunchProcess stores the writers for the call in
 * the exeOutput and exeErrorOutput fields, which the stderr handler reads, then waits on
 * WaitForExitAsync. Because those fields belong to the instance, they hold the writers of the most
 * recent launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Common.Logging;

using DrameRex.Business.Services;
using DrameRex.Domain;


namespace DrameRex.Business.Entities
{
    public abstract class RemoteTechniqueBase : IRemoteTechnique
    {
        private static ILog Logger { get; } = LogManager.GetLogger("RemoteTechniqueBase");

        public abstract Task<bool> InstallToSingleTarget(ITargetMachine target, CancellationToken cancelToken, TextWriter output, TextWriter errorOutput);
        public abstract Task<bool> UninstallFromSingleTarget(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter outPut, TextWriter errorOutput);
        
        public virtual string Name { get; }
        protected TextWriter exeOutput;
        protected TextWriter exeErrorOutput;

        /// <summary>
        /// Starts the process hidden with its streams redirected, and returns true only when it has
        /// exited with code 0. A failure to start or a cancelled wait ends in the catch, which logs
        /// the arguments and message and returns false. Only a null psi throws.
        /// </summary>
        protected virtual async Task<bool> TryLaunchProcess(ProcessStartInfo psi, CancellationToken cancelToken, TextWriter output, TextWriter errorMessage)
        {
            bool retVal = false;
            if (psi == null)
            {
                throw new ArgumentNullException(nameof(psi));
            }

            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;

            // Redirecting standard output or error requires UseShellExecute to be false;
            // Process.Start throws otherwise.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            this.exeOutput = output;
            this.exeErrorOutput = errorMessage;

            try
            {
                using (var pr = new Process())
                {
                    pr.StartInfo = psi;
                    pr.EnableRaisingEvents = true;
                    pr.OutputDataReceived += P_OutputDataReceived;
                    pr.ErrorDataReceived += P_ErrorDataReceived;
                    pr.Exited += P_Exited;

                    pr.Start();

                    // Asynchronous reading can begin only after Start, and until it does the data
                    // handlers receive no lines.
                    pr.BeginOutputReadLine();
                    pr.BeginErrorReadLine();
                    // convert and return a task that can be canceled and waits asynchronously
                    var exitCode = await this.WaitForExitAsync(pr, cancelToken);
                    if (!pr.HasExited)
                    {
                        this.exeOutput.Write("Process still running");
                    }
                    if (pr.HasExited && exitCode == 0)
                    {
                        retVal = true;
                    }
                    else
                    {
                        if (this.exeErrorOutput != null)
                        {
                            // Write is used rather than WriteLine, so no newline follows the exit
                            // code message.
                            this.exeErrorOutput.Write($"Returned exit code: {exitCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in starting a process for: \"{psi.Arguments}\". Error: {ex.Message}");
            }
            return retVal;
        }

        protected void P_Exited(object sender, EventArgs e)
        {
            Logger.Debug(e);
        }

        /// <summary>
        /// Turns the Exited event into a task that completes with the exit code, or is cancelled
        /// when the token fires. TrySetResult lets both the handler and the HasExited check run
        /// without conflict, and whichever comes first sets the result.
        /// </summary>
        public Task<int> WaitForExitAsync(Process process, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<int>();
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) =>
            {
                // Once the task is complete the process may already be disposed, so it is not read.
                if (!tcs.Task.IsCompleted)
                {
                    try
                    {
                        tcs.TrySetResult(process.ExitCode);
                    }
                    catch (InvalidOperationException) { }
                }
            };
            // Exited is not raised again for a handler added after the process ended.
            if (process.HasExited)
            {
                tcs.TrySetResult(process.ExitCode);
            }
            // Cancellation only ends the wait; nothing here stops the process itself.
            cancellationToken.Register(() => tcs.TrySetCanceled());
            return tcs.Task;
        }

        /// <summary>
        /// Writes each stderr line to the error writer with an ERROR: prefix and logs it. A null
        /// Data marks the end of the stream and only produces a debug entry.
        /// </summary>
        void P_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                Logger.Debug("Success deploying using paexec");
                return;
            }
            var msg = "ERROR: " + e.Data;
            this.exeErrorOutput?.WriteLine(msg);
            Logger.Error(msg);
        }

        void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string line = e.Data;
        }
        
        /// <summary>
        /// Returns true when the host name equals this machine's name or "localhost", ignoring
        /// case, or when TargetMachineService reports any of the IP addresses as local. A
        /// non-matching name with a null address list gives false.
        /// </summary>
        protected virtual bool IsTargetLocal(ITargetMachine target)
        {
            if (!string.IsNullOrEmpty(target.HostName))
            {
                if (target.HostName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) ||
                    target.HostName.Equals("localhost", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            if (target.IPAddresses == null)
            {
                return false;
            }
            TargetMachineService tms = new TargetMachineService();
            foreach (var ip in target.IPAddresses)
            {
                if (tms.IsLocalAddress(ip.ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps a value in double quotes, replacing null or whitespace with a single space so the
        /// argument keeps its position. For example, abc becomes "abc" and null becomes " ". Quotes
        /// inside the value are left as they are.
        /// </summary>
        protected string FormatCommandlineArg(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                arg = " ";
            }

            return $"{'"' + arg + '"'}";
        }
    }
}
