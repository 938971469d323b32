/*
 * Pushes the agent to a remote machine, or removes it, by copying batch and installer files there
 * and running them through MBPAExec with the target's admin credentials. The public entry points
 * check for null and hand off to InstallUsingMBRemote or UninstallUsingMBRemote. Those methods
 * reject the local machine, then try each IP address in turn until one run exits with code 0. When
 * no address is given or every address fails, the method calls itself once with tryUseTheHostName
 * set so that the host name is tried. That flag blocks any deeper recursion. The Invoke methods
 * build the RemoteParams, open a user login when a user name is set, and turn the exit code into
 * the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

using Common.Logging;

using DrameRex.Business.Services;
using DrameRex.Business.UserLogin;
using DrameRex.Domain;
using DrameRex.Domain.Enums;

using MBRemoteExec;


namespace DrameRex.Business.Entities
{
    public class MBRemoteTechnique : RemoteTechniqueBase
    {
        private static ILog Logger { get; } = LogManager.GetLogger("MBRemoteTechnique");
        /// <summary>
        /// Creates the login session held open around each remote run when the credentials carry a
        /// user name.
        /// </summary>
        private readonly IUserLoginFactory _userLoginFactory;
        public MBRemoteTechnique(IUserLoginFactory userLoginFactory)
        {
            _userLoginFactory = userLoginFactory;
        }

        /// <summary>
        /// Returns true as soon as any address, or the host name, gives exit code 0. It throws
        /// ApplicationException before any remote contact when the uninstall batch file is missing
        /// from the install folder.
        /// </summary>
        protected virtual async Task<bool> UninstallUsingMBRemote(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput,
                                                        bool tryUseTheHostName = false)
        {
            if (this.IsTargetLocal(target))
            {
                Logger.Warn($"{this}Target: {target} is local, skipping over");
                var msg = $"{target} is local, skipping MB Remote exec";
                errorOutput.WriteLine(msg);
                return false;
            }
            

            var localUninstall = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallBatchFile);
            if (!File.Exists(localUninstall))
            {
                throw new ApplicationException($"Ensure file and path: {localUninstall} exists");
            }

            var remoteStatus = false;

            // Handles the first pass when there are no addresses. With a host name it goes
            // straight to the host-name pass. With neither there is nothing to connect to, so it
            // fails.
            if (!tryUseTheHostName && (target.IPAddresses == null || !target.IPAddresses.Any()))
            {
                // When only the host name is there (i.e. no ip address), try the host name; otherwise fail.
                if (string.IsNullOrEmpty(target.HostName))
                {
                    errorOutput.WriteLine("Uninstall: Target machine contains no IP Addresses and resolution of host to ip(s) failed, unable to uninstall");
                    Logger.Warn($"Uninstall with MBRemote: Target machine: {target} contains no ip addresses. Unable to uninstall");
                    return false;
                }
                else
                {
                    return await this.UninstallUsingMBRemote(target, cancelToken, output, errorOutput, tryUseTheHostName: true);
                }
            }

            // Disregard the case timeout using ip address here. When every ip address fails, MB
            // remote exec is tried again using the host name instead of the IP address. See the
            // parameter tryUseTheHostName.
            if (!tryUseTheHostName && target.IPAddresses != null && target.IPAddresses.Any())
            {
                // ForEach cannot break, so the early return skips every address after the first
                // success. For addresses A, B and C where B succeeds, C is never tried.
                target.IPAddresses.ToList().ForEach(ip =>
                {
                    if (remoteStatus)
                    {
                        return;
                    }
                    // Every address is passed through ToIP6SafeString here, whereas the install
                    // path applies it only to IPv6 addresses.
                    var ipOrHost = ip.ToIP6SafeString();
                    remoteStatus = this.InvokeMBRemoteForUninstall(ipOrHost, target, output, errorOutput, cancelToken);
                });
            }
            else
            {
                // This branch runs only on the host-name pass, because a first pass with no
                // addresses has already recursed or returned above.
                Logger.Info("Uninstall: Using MBRemote on the host name rather than ip address for " +
                            $"target to uninstall: {target}");
                remoteStatus = this.InvokeMBRemoteForUninstall(target.HostName, target, output, errorOutput, cancelToken);
            }

            // Try MB remote again using the machine host name.
            if (!remoteStatus && !tryUseTheHostName && !string.IsNullOrWhiteSpace(target.HostName))
            {
                // Runs only on the first pass, after every address failed and a non-blank host
                // name exists. The recursive call's result replaces the failure.
                Logger.Error("Uninstall: MBRemote technique did not succeed for any of the ip addresses " +
                             $"of target machine: {target} to uninstall. Using host name: {target.HostName}");
                remoteStatus = await this.UninstallUsingMBRemote(target, cancelToken, output, errorOutput, tryUseTheHostName: true);
            }

            return remoteStatus;
        }

        /// <summary>
        /// Runs the uninstall batch file on one address or host name and returns true only for exit
        /// code 0. Any exception, including one from the login or from MBPAExec, is written to
        /// errorOutput and yields false.
        /// </summary>
        private bool InvokeMBRemoteForUninstall(string ipOrHost, ITargetMachine target, TextWriter output, TextWriter errorOutput, CancellationToken cancelToken)
        {
            var localUninstall = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallBatchFile);
            var localDatFile = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallDatFile);
            // The batch file gets ProductUninstallID as its argument. The uninstall data file is
            // copied along only when it exists locally, so CopyFiles holds one or two paths.
            var remoteParams = new RemoteParams
            {
                // Get the *path* of the file name as the command will run from the root directory
                AppToExecute = GlobalStrings.UninstallBatchFile,
                Credentials = target.RemoteAdminCredentials,
                AppArgs = GlobalStrings.ProductUninstallID,
                AppStdOutput = output,
                AppStdError = errorOutput,
                CancelToken = cancelToken,
                CopyFiles = File.Exists(localDatFile) ?
                            new[] { localUninstall, localDatFile } : new[] { localUninstall },
                LocalDataFolder = Common.RemotePushInstallDirectory,
                MachineName = ipOrHost,
                LogEnabled = true
            };
            IUserLogin conn = null;
            try
            {
                // The login is opened before Execute and disposed in finally, so it spans the
                // whole remote run. With no user name, no login is made and MBPAExec receives the
                // credentials alone.
                if (!string.IsNullOrEmpty(target.RemoteAdminCredentials.UserName))
                {
                    conn = this._userLoginFactory.CreateUserLogin(ipOrHost, target.RemoteAdminCredentials);
                }

                using (var mbremote = new MBPAExec())
                {
                    mbremote.Execute(remoteParams);
                }
                // Only exit code 0 counts as success; every other code returns false.
                return remoteParams.AppExitCode == 0;
            }
            catch (Exception ex)
            {
                errorOutput.WriteLine(ex.ToString());
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same address-then-host-name flow as the uninstall path, but checks its
        /// arguments first. A null target or an empty SiriusChannel throws ArgumentNullException
        /// instead of returning false.
        /// </summary>
        protected virtual async Task<bool> InstallUsingMBRemote(ITargetMachine targetMachine, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput,
            bool tryUseTheHostName = false)
        {
            if (targetMachine == null)
            {
                throw new ArgumentNullException(nameof(targetMachine));
            }
            if (string.IsNullOrEmpty(targetMachine.SiriusChannel))
            {
                throw new ArgumentNullException(nameof(targetMachine.SiriusChannel));
            }

            // Can't install to localhost.
            if (IsTargetLocal(targetMachine))
            {
                Logger.Warn($"{this}Target: {targetMachine} is local, skipping over");
                var msg = $"{targetMachine} is local, skipping MB Remote";
                errorOutput.WriteLine(msg);
                return false;
            }

            var remoteStatus = false;
            if (!tryUseTheHostName && (targetMachine.IPAddresses == null || !targetMachine.IPAddresses.Any()))
            {
                if (string.IsNullOrEmpty(targetMachine.HostName))
                {
                    var msg = "No IP addresses or host name, so skipping install";
                    errorOutput.WriteLine(msg); Logger.Warn("Target machine contains no ip addresses.");
                    return false;
                }
                return await this.InstallUsingMBRemote(targetMachine, cancelToken, output, errorOutput, tryUseTheHostName: true);
            }
            // Only the first address is logged, even though all of them may be tried. When
            // IPAddresses is null on the host-name pass, the null-conditional logs an empty value.
            Logger.Info($"Attempting deploy to target with IP: {targetMachine.IPAddresses?.FirstOrDefault()}");
            // Disregard the case timeout using ip address here. When every ip address fails, MB
            // remote exec is tried again using the host name instead of the IP address. See the
            // parameter tryUseTheHostName.
            if (!tryUseTheHostName && targetMachine.IPAddresses != null && targetMachine.IPAddresses.Any())
            {
                targetMachine.IPAddresses.ToList().ForEach(ip =>
                {
                    if (remoteStatus)
                    {
                        return;
                    }
                    // IPv4 addresses are used in their plain string form. Only IPv6 addresses are
                    // rewritten with ToIP6SafeString before being used as the machine name.
                    var ipOrHost = ip.ToString();
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        ipOrHost = ip.ToIP6SafeString();
                    }
                    remoteStatus = this.InvokeMBRemoteForInstall(ipOrHost, targetMachine, output, errorOutput, cancelToken);
                });
            }
            else
            {
                Logger.Info("Using MBRemote to install the agent on the host name rather than ip address " +
                          $"for target: {targetMachine}");
                remoteStatus = this.InvokeMBRemoteForInstall(targetMachine.HostName, targetMachine, output, errorOutput, cancelToken);
            }

            // Try pushing the agent using MB remote again with the machine host name.
            if (!remoteStatus && !tryUseTheHostName && !string.IsNullOrWhiteSpace(targetMachine.HostName))
            {
                Logger.Error("MBRemote technique did not succeed for any of the ip addresses of target " +
                             $"machine to perform remote install: {targetMachine}. Using host name: {targetMachine.HostName}");
                remoteStatus = await this.InstallUsingMBRemote(targetMachine, cancelToken, output, errorOutput, tryUseTheHostName: true);
            }

            return remoteStatus;
        }

        /// <summary>
        /// Runs the install batch file on one address or host name. InstallActionResult is reset to
        /// Unknown on each attempt, so the value left on the target reflects the last address
        /// tried. Missing local files are reported to errorOutput and the log but do not stop the
        /// run.
        /// </summary>
        private bool InvokeMBRemoteForInstall(string ipOrHost, ITargetMachine targetMachine, TextWriter output, TextWriter errorOutput, CancellationToken cancelToken)
        {
            targetMachine.InstallActionResult = InstallActionResult.Unknown;
            // An empty name throws instead of returning false. The check sits outside the try, so
            // the exception reaches the caller.
            if (string.IsNullOrEmpty(ipOrHost))
            {
                throw new ArgumentNullException(nameof(ipOrHost));
            }
            var installBatchFile = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.InstallBatchFile);
            var bootstrapperFull = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull);
            var bootstrapperFullXP = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFullXP);

            if (!File.Exists(installBatchFile))
            {
                var msg = $"Ensure \"{GlobalStrings.InstallBatchFile}\" is in the RemotePush folder of the application";
                errorOutput.WriteLine(msg);
                Logger.Error(msg);
            }
            if (!File.Exists(bootstrapperFull))
            {
                var msg = $"Ensure \"{GlobalStrings.BootStrapperFull}\" is in the RemotePush folder of the application";
                errorOutput.WriteLine(msg);
                Logger.Error(msg);

            }
            if (!File.Exists(bootstrapperFullXP))
            {
                var msg = $"Ensure \"{GlobalStrings.BootStrapperFullXP}\" is in the RemotePush folder of the application";
                errorOutput.WriteLine(msg);
                Logger.Error(msg);
            }

            // Builds seven arguments in a fixed order: channel, proxy server, port, user,
            // password, bypass flag and group. Each passes through FormatCommandlineArg, so empty
            // values still hold their position. For channel c1 with nothing else set, this gives
            // "c1" followed by six quoted spaces.
            string remoteArgs = FormatCommandlineArg(targetMachine.SiriusChannel) + " " +
                FormatCommandlineArg(targetMachine.NebulaProxyServer) + " " +
                FormatCommandlineArg(targetMachine.NebulaProxyPort) + " " +
                FormatCommandlineArg(targetMachine.NebulaProxyUser) + " " +
                FormatCommandlineArg(targetMachine.NebulaProxyPassword) + " " +
                FormatCommandlineArg(targetMachine.NebulaProxyBypassOnLocal) + " " +
                FormatCommandlineArg(targetMachine.GroupID);

            // The batch file and both bootstrappers are always listed in CopyFiles, even when the
            // checks above found one missing.
            var remoteParams = new RemoteParams
            {
                // Get the *path* of the file name as the command will run from the root directory
                AppToExecute = GlobalStrings.InstallBatchFile,
                Credentials = targetMachine.RemoteAdminCredentials,
                AppArgs = remoteArgs,
                AppStdOutput = output,
                AppStdError = errorOutput,
                CancelToken = cancelToken,
                CopyFiles = new[] { installBatchFile, bootstrapperFull, bootstrapperFullXP },
                LocalDataFolder = Common.RemotePushInstallDirectory,
                MachineName = ipOrHost,
                LogEnabled = true
            };
            IUserLogin conn = null;
            try
            {
                if (!string.IsNullOrEmpty(targetMachine.RemoteAdminCredentials.UserName))
                {
                    conn = this._userLoginFactory.CreateUserLogin(ipOrHost, targetMachine.RemoteAdminCredentials);
                }

                using (var mbremote = new MBPAExec())
                {
                    mbremote.Execute(remoteParams);
                }
                // An exit code of uint.MaxValue marks the result as ExitCodeInvalid. The method
                // still returns false for it, as it does for every non-zero code.
                if (remoteParams.AppExitCode == uint.MaxValue)
                {
                    targetMachine.InstallActionResult = InstallActionResult.ExitCodeInvalid;
                }
                return remoteParams.AppExitCode == 0;
            }
            catch (Exception ex)
            {
                errorOutput.WriteLine(ex.ToString());
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects a null target and starts the first pass with tryUseTheHostName false, so
        /// addresses are tried before the host name.
        /// </summary>
        public override async Task<bool> InstallToSingleTarget(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            return await this.InstallUsingMBRemote(target, cancelToken, output, errorOutput, false);
        }

        /// <summary>
        /// Rejects a null target and starts the uninstall on the address pass, with the host name
        /// kept as the fallback.
        /// </summary>
        public override async Task<bool> UninstallFromSingleTarget(ITargetMachine target, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            return await this.UninstallUsingMBRemote(target, cancelToken, output, errorOutput, false);
        }
    }
}
