/*
 * Installs or uninstalls the agent on the machine running this code by launching the bootstrapper
 * from the remote-push install folder through the base class's TryLaunchProcess. Both public
 * methods first refuse any target that IsTargetLocal does not match to this machine. They then
 * clear installer log files left in the user's Temp folder, run the bootstrapper, and in a finally
 * block copy every matching log line to output before deleting the file. Clearing first means the
 * lines dumped afterwards belong to the current run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;

using Common.Logging;

using DrameRex.Business.Services;
using DrameRex.Domain;


namespace DrameRex.Business.Entities
{
    public class LocalMachineDeployTechnique : RemoteTechniqueBase
    {
        private static ILog Logger { get; } = LogManager.GetLogger("LocalDeployTechnique");

        /// <summary>
        /// Returns false without launching anything when the target is not this machine. Otherwise
        /// it returns the bootstrapper result, which is true only when the process exited with code
        /// 0.
        /// </summary>
        public override async Task<bool> InstallToSingleTarget(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            Logger.Debug($"Beginning installation on \"{target}\"");
            if (!IsTargetLocal(target))
            {
                var warning = $"\"{target}\" is not the local machine";
                Logger.Error(warning);
                errorOutput.WriteLine(warning);
                return false;
            }

            output.WriteLine("Attempting local install");

            // The Temp path is built from the user profile folder. The same path and wildcard are
            // used both to clear stale logs before the run and to dump fresh ones after it.
            string tempDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "AppData\\Local\\Temp");
            string pattern = "Draberia_Endpoint_Agent_and_.NET_system_prerequisites_installer*.log";

            var msiLogFiles = Directory.GetFiles(tempDirectory, pattern);
            foreach (string file in msiLogFiles)
            {
                Logger.Info($"Located left over log file {file} located, deleting");
                Common.SafeFileDelete(file);
            }

            try
            {
                var builder = new StringBuilder();
                // Each property is written as NAME="value" with a leading space. For SiriusChannel
                // c1, no proxy server and GroupID g1 the result is NEBULA_SIRIUS_CHANNEL="c1"
                // GROUP="g1" /quiet.
                builder.Append(" NEBULA_SIRIUS_CHANNEL" + "=" + '"' + target.SiriusChannel + '"');

                // The five proxy properties are written only when a proxy server is set. Port,
                // user, password and bypass are then written even when empty, which gives an empty
                // quoted value.
                if (!string.IsNullOrEmpty(target.NebulaProxyServer))
                {
                    builder.Append(" NEBULA_PROXY_SERVER" + "=" + '"' + target.NebulaProxyServer + '"');
                    builder.Append(" NEBULA_PROXY_PORT" + "=" + '"' + target.NebulaProxyPort + '"');
                    builder.Append(" NEBULA_PROXY_USER" + "=" + '"' + target.NebulaProxyUser + '"');
                    builder.Append(" NEBULA_PROXY_PWD_ENCRYPT" + "=" + '"' + target.NebulaProxyPassword + '"');
                    builder.Append(" NEBULA_BYPASS_ON_LOCAL" + "=" + '"' + target.NebulaProxyBypassOnLocal + '"');
                }
                if (!string.IsNullOrEmpty(target.GroupID))
                {
                    builder.Append(" GROUP" + "=" + '"' + target.GroupID + '"');
                }
                builder.Append(" /quiet");

                string cmdline = builder.ToString();
                // Every occurrence of the password text is replaced by asterisks, so the log and
                // output get the masked line while the process receives the real one. An empty
                // password skips Replace, which throws on an empty search string.
                string loggedCmdline = string.IsNullOrEmpty(target.NebulaProxyPassword) ? cmdline : cmdline.Replace(target.NebulaProxyPassword, "********");
                Logger.Debug($"Bootstrapper command line: {loggedCmdline}");
                output.WriteLine(loggedCmdline);
                // The executable path comes from Common.RemotePushInstallDirectory, while the
                // working directory is set to this process's current directory.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull), cmdline);
                psi.WorkingDirectory = Environment.CurrentDirectory;

                return await TryLaunchProcess(psi, cancelToken, output, errorOutput);
            }
            finally
            {
                // Dump the installer log files to the output, then delete them
                foreach (string file in Directory.GetFiles(tempDirectory, pattern))
                {
                    // The finally block runs after any outcome of the launch, so installer logs
                    // reach output whether the install succeeded or failed.
                    using (var stream = new StreamReader(File.OpenRead(file)))
                    {
                        string line = null;
                        while ((line = stream.ReadLine()) != null)
                        {
                            output.WriteLine(line);
                        }
                    }
                    // Each log is deleted after it is dumped, so the cleanup at the start of the
                    // next run finds nothing from this one.
                    Common.SafeFileDelete(file);
                }
            }
        }

        /// <summary>
        /// Returns the first free log path in Common.MSILogDirectory for a machine and action. For
        /// machine PC1 installing, the first candidate is PC1.Install.&lt;yyyyMMdd&gt;.log. If that
        /// exists it tries PC1.Install.&lt;yyyyMMdd&gt;_1.log, then _2 and so on. The index is
        /// always appended to the base name without its extension, so suffixes never pile up.
        /// </summary>
        private string GetMSILogFileName(string machineName, bool installing)
        {
            string action = installing ? "Install" : "Uninstall";

            Logger.Debug($"Getting next {action} MSI log file for \"{machineName}");

            int fileIndex = 1;
            string fileName = $@"{machineName}.{action}.{DateTime.Now.ToString("yyyyMMdd")}.log";
            string fullPath = Path.Combine(Common.MSILogDirectory, fileName);

            while (File.Exists(fullPath))
            {
                Logger.Debug($"{fullPath} exists, trying next file version");

                fullPath = Path.Combine(Common.MSILogDirectory, $"{Path.GetFileNameWithoutExtension(fileName)}_{fileIndex}.log");
                fileIndex++;
            }

            Logger.Debug($"{fullPath} is the next {action} MSI log file for \"{machineName}\"");

            return fullPath;
        }

        /// <summary>
        /// Follows the same flow as the install path, but runs the bootstrapper with -uninstall /q
        /// and passes no target properties. Before the locality check, if an uninstall data file
        /// exists in the install folder, it is copied over any copy in the Windows folder. A failed
        /// copy is only logged, and the uninstall still goes ahead.
        /// </summary>
        public override async Task<bool> UninstallFromSingleTarget(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            Logger.Debug($"Beginning uninstallation on \"{target}\"");

            var sourceUninstallFile = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallDatFile);
            if (File.Exists(sourceUninstallFile))
            {
                var destinationUninstallFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), GlobalStrings.UninstallDatFile);
                try
                {
                    File.Copy(sourceUninstallFile, destinationUninstallFile, true);
                }
                catch (Exception e)
                {
                    Logger.Error("Could not generate EAUninstall.dat. Uninstall will not be performed on local machine when Tamper Protection is enabled.", e);
                }
            }

            if (!IsTargetLocal(target))
            {
                var warning = $"{target} is not the local machine";
                Logger.Error(warning);
                errorOutput.WriteLine(warning);
                return false;
            }

            output.WriteLine("Attempting local uninstall");

            string tempDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "AppData\\Local\\Temp");
            string pattern = "Draberia_Endpoint_Agent_and_.NET_system_prerequisites_installer*.log";

            var msiLogFiles = Directory.GetFiles(tempDirectory, pattern);
            foreach (string file in msiLogFiles)
            {
                Logger.Info($"Located left over log file {file} located, deleting");
                File.Delete(file);
            }

            try
            {
                string cmdline = @"-uninstall /q";
                Logger.Debug($"Bootstrapper command line: {cmdline}");
                // No working directory is set here, so the process starts in the default directory
                // rather than the one chosen on the install path.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull), cmdline);
                return await TryLaunchProcess(psi, cancelToken, output, errorOutput);
            }
            finally
            {
                // Might need to "dump" the logs if we error out somewhere

                foreach (string file in Directory.GetFiles(tempDirectory, pattern))
                {
                    using (var stream = new StreamReader(File.OpenRead(file)))
                    {
                        string line = null;
                        while ((line = stream.ReadLine()) != null)
                        {
                            output.WriteLine(line);
                        }
                    }

                    // The log is removed after its lines are written, matching the install path's
                    // cleanup order.
                    File.Delete(file);
                }
            }
        }
    }
}
