using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Business.Services;
using DrameRex.Domain;

namespace DrameRex.Business.Entities
{
    /// <summary>
    /// Deploy the EA Agent to the target machine via WMI.
    /// </summary>
    public sealed class WmiDeployTechnique : RemoteTechniqueBase
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger("WMIDeployTechnique");

        /// <summary>
        /// Invoke batch file using WMI on specified target.
        /// </summary>
        /// <param name="hostInfo">Host name or Ip address in string format.</param>
        /// <param name="target">The target machine to execute the command on.</param>
        /// <param name="command">The command to execute.</param>
        /// <returns>Success or failure.</returns>
        private bool InvokeWithWMI(
            string hostInfo,
            ITargetMachine target,
            string command,
            TextWriter output,
            TextWriter errorOutput,
            string uncPathToMsiLog)
        {
            // Every failure, including connection and launch errors, is written to errorOutput and
            // turned into false, so callers can move on to the next address or the host name
            // instead of handling exceptions.
            try
            {
                // PacketPrivacy encrypts the DCOM traffic, which carries the command line with the
                // proxy credentials. Impersonate lets the remote process act as the supplied admin
                // account.
                ConnectionOptions options = new ConnectionOptions
                {
					Username = target.RemoteAdminCredentials.UserName,
                    Password = target.RemoteAdminCredentials.Password,
                    Authentication = AuthenticationLevel.PacketPrivacy,
                    Authority = string.IsNullOrEmpty(target.RemoteAdminCredentials.Domain) ? 
                                                             string.Empty : 
                                                             $"ntlmdomain:{target.RemoteAdminCredentials.Domain}", // Format of authority is ntlmdomain:DOMAINNAME. http://msdn.microsoft.com/en-us/library/system.management.connectionoptions.authority%28v=VS.90%29.aspx
                    EnablePrivileges = true,
                    Impersonation = ImpersonationLevel.Impersonate
                };

                // The password is left out of WMIOptionsDisplay, so these options can go to the
                // debug log.
                Logger.Debug(
                    $"Beginning WMI invokation on \"{target}\" with WMI Options {WMIOptionsDisplay(options)}");

                ManagementScope wmiScope = new ManagementScope($"\\\\{hostInfo}\\root\\cimv2", options);
                {
                    string result = $"Connecting to wmi scope: {wmiScope} for target: {target}";
                    output.WriteLine(result);
                    Logger.Info(result);

                    try
                    {
                        // Connecting explicitly here logs connection failures separately from
                        // failures of the process launch below.
                        wmiScope.Connect();

                        if (wmiScope.IsConnected)
                        {
                            result = $"Connected! to wmi scope: {wmiScope} for target: {target}";
                            output.WriteLine(result);
                            Logger.Info(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        result = $"Error connecting to the wmi root scope for target: {target}, " +
                            $"scope: {wmiScope}, error: {ex}";
                        errorOutput.WriteLine(result);
                        Logger.Error(result);
                    }
                }

                ManagementClass processClass = new ManagementClass(
                    wmiScope,
                    new ManagementPath("Win32_Process"),
                    new ObjectGetOptions());

                // Win32_Process.Create starts the command line as a new process on the remote
                // machine, so any path in it is resolved there rather than on this machine.
                ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
                inParams["CommandLine"] = command;

                ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
                // A missing ReturnValue gives nothing to judge, so it counts as failure before the
                // MSI log is read.
                if (outParams == null || outParams["ReturnValue"] == null)
                {
                    string result =
                              $"Wmi technique: call yielded no return results for target: {target}. " +
                              $"Authority: {options.Authority}. Scope: {wmiScope}";
                    Logger.Warn(result);
                    errorOutput.WriteLine(result);
                    return false;
                }

                // The MSI log is read back through the same admin share the files were copied to
                // and echoed to output. A read error is reported but does not change the result.
                if (File.Exists(uncPathToMsiLog))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(File.OpenRead(uncPathToMsiLog)))
                        {
                            string line = null;
                            while ((line = sr.ReadLine()) != null)
                            {
                                output.WriteLine(line);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string result = $"Error accessing msi log file {ex}";
                        errorOutput.WriteLine(result);
                        Logger.Error(result);
                    }
                }

                // Only ReturnValue 0 counts as success. The bool from GetWmiOutput is not used;
                // that call only writes the matching message.
                int returnValue = Convert.ToInt32(outParams["ReturnValue"]);
                GetWmiOutput(returnValue, output, errorOutput);
                Logger.Debug($"WMI return code: {returnValue}");
                Logger.Debug($"WMI output: {output}");
                Logger.Debug($"WMI error output: {errorOutput}");
                return returnValue == 0;
            }
            catch (Exception ex)
            {
                string result =
                    $"WMI Technique: Error in Wmi Deploy technique for target: {target}. Error: {ex}";
                errorOutput.WriteLine(result);
                Logger.Error(result);
                return false;
            }
        }

        /// <summary>
        /// Display as a string all WMI options.
        /// </summary>
        /// <param name="options">WMI options.</param>
        /// <returns>Pretty print of WMI Options.</returns>
        private string WMIOptionsDisplay(ConnectionOptions options)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{ ");
            sb.Append($"Authentication: {options.Authentication} | ");
            sb.Append($"Authority: {options.Authority} | ");
            sb.Append($"Enable Privileges: {options.EnablePrivileges} | ");
            sb.Append($"Impersonation Level: {options.Impersonation} | ");
            sb.Append($"Locale: {options.Locale} | ");
            sb.Append($"Timeout: {options.Timeout} | ");
            sb.Append($"Username: {options.Username}");
            sb.Append(" }");
            return sb.ToString();
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/aa389388%28v=VS.85%29.aspx.
        /// </summary>
        /// <param name="returnValue">Return value from DLL call.</param>
        private bool GetWmiOutput(int returnValue, TextWriter twOut, TextWriter twErrorOut)
        {
            // A nonzero code writes its message to both writers, so failures appear in the normal
            // output as well as the error stream. Code 0 writes only to twOut, and a null writer
            // is skipped.
            string sOut = string.Empty;
            string sErrorOut = string.Empty;
            bool ret = false;
            switch (returnValue)
            {
                case 0:
                    sOut = "WMI: Installation completed successfully";
                    ret = true;
                    break;
                case 2:
                    sOut = sErrorOut = "WMI: The system cannont find the specified file";
                    ret = false;
                    break;
                case 3:
                    sOut = sErrorOut = "WMI: The system cannont find the path of specified file";
                    ret = false;
                    break;
                case 1619:
                    sOut = sErrorOut = "WMI: The Msi installer could be opened";
                    ret = false;
                    break;
                case 1620:
                    sOut = sErrorOut = "WMI: Not an msi package!!";
                    ret = false;
                    break;
                default:
                    sOut = sErrorOut = $"WMI: Uknown error. Wmi error code: {returnValue}";
                    ret = false;
                    break;
            }
            if (twOut != null && !string.IsNullOrEmpty(sOut))
            {
                twOut.WriteLine(sOut);
            }
            if (twErrorOut != null && !string.IsNullOrEmpty(sErrorOut))
            {
                twErrorOut.WriteLine(sErrorOut);
            }

            return ret;

        }

        /// <summary>
        /// Copy the files required for WMI to "remoteUnc".
        /// </summary>
        /// <param name="remoteUnc">Remote UNC name.</param>
        /// <param name="target">Target instance.</param>
        /// <param name="listOfFiles">Paths of the files to copy.</param>
        private async Task CopyFilesRequiredForWmi(
            string remoteUnc,
            ITargetMachine target,
            List<string> listOfFiles)
        {
            // Every file is checked up front, so a missing local file fails before anything is
            // copied. An empty list passes and copies nothing.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            if (string.IsNullOrEmpty(remoteUnc))
            {
                throw new ArgumentNullException(nameof(remoteUnc));
            }
            if (listOfFiles == null || listOfFiles.Any(x => !File.Exists(x)))
            {
                throw new ArgumentException(nameof(listOfFiles));
            }

            Logger.Debug($"Beginning copy of required files for WMI to \"{remoteUnc}\" on \"{target}\"");

            List<Task> listOfTasks = new List<Task>(listOfFiles.Count());
            Task tWhenAll = null;
            using (NetShareService ntShareSvc = new NetShareService(remoteUnc))
            {
                listOfFiles.ForEach(file =>
                {
                    Logger.Debug($"Beginning copy of \"{file}\" to \"{target}\"");

                    if (!File.Exists(file))
                    {
                        throw new ApplicationException($"File required for wmi is not found on source machine: {file}");
                    }

                    listOfTasks.Add(ntShareSvc.CopyFileToRemoteAdminShare(file, target));
                });
                // The copies run in parallel, and the awaited WhenAll rethrows a failure from any
                // of them. Callers use .Wait(), which wraps it in an AggregateException.
                tWhenAll = Task.WhenAll(listOfTasks);
            }
            await tWhenAll;
        }

        /// <summary>
        /// Deploy EA using WMI.
        /// </summary>
        /// <param name="target">The target machine.</param>
        private async Task<bool> DeployUsingWmi(
            ITargetMachine target,
            CancellationToken cancelToken,
            TextWriter output,
            TextWriter errorOutput,
            bool tryUseTheHostName = false)
        {
            // All IP addresses are tried first, then the method calls itself once with
            // tryUseTheHostName = true. That flag blocks further recursion, so there are at most
            // two passes. With no IP addresses the first pass does nothing and goes straight to
            // the host name.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            if (target.RemoteAdminCredentials == null)
            {
                throw new ArgumentNullException("target.RemoteAdminCredentials");
            }

            // WMI does not accept explicit user credentials on a local connection, so local
            // targets are refused.
            if (IsTargetLocal(target))
            {
                Logger.Warn($"Target: {target} is local, skipping over");

                string result = $"Target {target} is local, skipping WMI";
                errorOutput.WriteLine(result);

                return false;
            }

            Logger.Debug($"Beginning WMI deployment to \"{target}\"");
			
            string uncPathToMsiLog = string.Empty;
            bool ret = false;

            string message = string.Empty;
            // The install batch file and both bootstrapper builds must all exist locally, or the
            // copy throws.
            const int totalNumberOfFilesNecessaryForWmi = 3;
            List<string> listOfFiles = new List<string>(totalNumberOfFilesNecessaryForWmi);
            listOfFiles.Add(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.InstallBatchFile));
            listOfFiles.Add(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFull));
            listOfFiles.Add(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootStrapperFullXP));

            string remoteInstallFileArgs = string.Empty;

            string SiriusChannel = FormatCommandlineArg(target.SiriusChannel);
            string NebulaProxyServer = FormatCommandlineArg(target.NebulaProxyServer);
            string NebulaProxyPort = FormatCommandlineArg(target.NebulaProxyPort);
            string NebulaProxyUser = FormatCommandlineArg(target.NebulaProxyUser);
            string NebulaProxyPassword = FormatCommandlineArg(target.NebulaProxyPassword);
            string NebulaProxyBypassOnLocal = FormatCommandlineArg(target.NebulaProxyBypassOnLocal);
            string GroupID = FormatCommandlineArg(target.GroupID);

            // The seven arguments are joined by single spaces in a fixed order. Each holds its
            // position on the batch file's command line, so reordering them shifts values between
            // positions.
            remoteInstallFileArgs = SiriusChannel + " " + NebulaProxyServer + " " + NebulaProxyPort + " " + NebulaProxyUser
                            + " " + NebulaProxyPassword + " " + NebulaProxyBypassOnLocal + " " + GroupID;

            #region Host Name
            if (tryUseTheHostName)
            {
                Logger.Debug("Trying to use host name to install via WMI");

                // HostName is preferred; FQDN is used only when HostName is empty.
                string hostName = !string.IsNullOrEmpty(target.HostName) ? target.HostName : target.FQDN;

                if (string.IsNullOrEmpty(hostName))
                {
                    message =
                        $"{target} is not deployable by host name on fail-over from using ip addresses";

                    output.WriteLine(message);
                    Logger.Warn(message);

                    return false;
                }
                else
                {
                    // Remote UNC path: \\HOSTNAME\ADMIN$...
                    string remoteUnc = "\\\\" + hostName + "\\ADMIN$";

                    string pathToBatchFile = Path.Combine(remoteUnc, GlobalStrings.InstallBatchFile) + " " + remoteInstallFileArgs;
                    uncPathToMsiLog = Path.Combine(remoteUnc, GlobalStrings.MsiLogFileName);

                    try
                    {
                        CopyFilesRequiredForWmi(remoteUnc, target, listOfFiles).Wait();
					}
					catch (Exception ex)
					{
						string error = $"Error in deployment for target: \"{target}\" Error: {ex}";
						Logger.Error(error);
						errorOutput.WriteLine(error);

						return false;
					}

                    Logger.Debug($"All required files for WMI to execute on \"{target}\" copied successfully, begin invoke");

                    ret = InvokeWithWMI(hostName, target, pathToBatchFile, output, errorOutput, uncPathToMsiLog);
                }
            }
            #endregion

            #region IPaddressLoop
            if (!tryUseTheHostName && target.IPAddresses != null && target.IPAddresses.Any())
            {
                Logger.Info($"The Target \"{target}\" contains IP Address information for remote deploy.");

                string sError = string.Empty;

                foreach (var ipAdd in target.IPAddresses)
                {
					try
					{
						// The UNC path uses ToIP6SafeString, while the WMI scope below gets
						// ipAdd.ToString().
						string remoteUnc = "\\\\" + ipAdd.ToIP6SafeString() + "\\ADMIN$";
						uncPathToMsiLog = Path.Combine(remoteUnc, GlobalStrings.MsiLogFileName);
						try
						{
							CopyFilesRequiredForWmi(remoteUnc, target, listOfFiles).Wait();
						}
						catch (Exception ex)
						{
							sError = $"Error in deployment for target: \"{target}\" Error: {ex}.";
							errorOutput.WriteLine(sError);
							return false;
						}

						string pathToBatchFile = Path.Combine(@"\\127.0.0.1\ADMIN$", GlobalStrings.InstallBatchFile) + " " + remoteInstallFileArgs;

						ret = InvokeWithWMI(ipAdd.ToString(), target, pathToBatchFile, output, errorOutput, uncPathToMsiLog);

						// The first address that launches successfully ends the loop. A launch
						// failure or an exception moves on to the next address.
						if (ret)
						{
							sError = $"Success using Wmi Technique to deploy to \"{target}\"";
							Logger.Info(sError);
							output.WriteLine(sError);
							break;
						}
					}
					catch (Exception ex)
					{
						sError = $"Error deploying using wmi for ip: {ipAdd}. Error: {ex}";
						Logger.Error(sError);
						errorOutput.WriteLine(sError);
					}
                }
            }
            #endregion

            // Only the IP pass falls back; the host-name pass returns its own result.
            if (!ret && !tryUseTheHostName)
            {
                Logger.WarnFormat(
                    "Failed to deploy to the entire list of " +
                    $"IP Addresses belonging to target: \"{target}\"");

                return await DeployUsingWmi(target, cancelToken, output, errorOutput, true);
            }

            return ret;
        }

        /// <summary>
        /// Install on a single target.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="cancelToken">The cancel token for the task.</param>
        /// <param name="output">The output writer.</param>
        /// <param name="errorOutput">The error output writer.</param>
        /// <returns>Success or failure.</returns>
        public async override Task<bool> InstallToSingleTarget(
            ITargetMachine target,
            CancellationToken cancelToken,
            TextWriter output,
            TextWriter errorOutput)
        {
            output.WriteLine($"Using WMI to install to \"{target}\"");
            return await DeployUsingWmi(target, cancelToken, output, errorOutput);
        }

        /// <summary>
        /// Uninstall from a single target.
        /// </summary>
        /// <param name="target">Target to uninstall from.</param>
        /// <param name="cancelToken">The cancellation token.</param>
        /// <param name="output">The output writer.</param>
        /// <param name="errorOutput">The error output writer.</param>
        /// <returns>Success or failure.</returns>
        public async override Task<bool> UninstallFromSingleTarget(
            ITargetMachine target,
            CancellationToken cancelToken,
            TextWriter output,
            TextWriter errorOutput)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            output.WriteLine($"Using WMI to uninstall from \"{target}\"");

            // The uninstall dat file is optional and is sent only when present locally, because
            // CopyFilesRequiredForWmi throws on any missing file.
            List<string> filesForUninstall = new List<string>();
            filesForUninstall.Add(Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallBatchFile));
            string uninstallDat = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.UninstallDatFile);
            if (File.Exists(uninstallDat))
            {
                filesForUninstall.Add(uninstallDat);
            }

            return await uninstallFromSingleTarget(target, cancelToken, filesForUninstall, output, errorOutput);
        }

        /// <summary>
        /// Private worker for uninstallFromSingleTarget.
        /// </summary>
        private async Task<bool> uninstallFromSingleTarget(
            ITargetMachine target,
            CancellationToken cancelToken,
            List<string> filesForUninstall,
            TextWriter output = null,
            TextWriter errorOutput = null,
            bool useHostName = false)
        {
            // With no IP addresses, this calls itself once with useHostName = true. If HostName is
            // then empty, the result is false.
            bool ret = false;
            if (IsTargetLocal(target))
            {
                string result = $"Target: \"{target}\" is local, skipping over";
                Logger.Warn(result);
                errorOutput.WriteLine(result);
                return false;
            }

            try
            {
                if (!useHostName && (target.IPAddresses == null || !target.IPAddresses.Any()))
                {
                    return await uninstallFromSingleTarget(
                                            target,
                                            cancelToken,
                                            filesForUninstall,
                                            output,
                                            errorOutput,
                                            true);
                }
                else if (!string.IsNullOrEmpty(target.HostName) & useHostName)
                {
                    string remoteUnc = @"\\" + target.HostName + @"\ADMIN$";
                    string uncPathToMsiLog = Path.Combine(remoteUnc, GlobalStrings.MsiLogFileName);

                    // ProductUninstallID is the batch file's only argument.
                    string pathToBatchFile = Path.Combine(remoteUnc, GlobalStrings.UninstallBatchFile) + " " + GlobalStrings.ProductUninstallID;
                    try
                    {
                        CopyFilesRequiredForWmi(remoteUnc, target, filesForUninstall)
                                               .Wait();
                    }
                    catch (Exception ex)
                    {
                        errorOutput.WriteLine($"Error in remote uninstall for target: {target} Error: {ex}.");

                        return false;
                    }

                    output.WriteLine($@"{this}Successfully copied {GlobalStrings.UninstallBatchFile} out to the admin share of the target: {target.ToString()}");

                    return InvokeWithWMI(target.HostName, target, pathToBatchFile, output, errorOutput, uncPathToMsiLog);
                }
                else if (target.IPAddresses != null && target.IPAddresses.Any())
                {
                    foreach (var ipAdd in target.IPAddresses)
                    {
                        string remoteUnc = @"\\" + ipAdd.ToIP6SafeString() + @"\ADMIN$";
                        string uncPathToMsiLog = Path.Combine(remoteUnc, GlobalStrings.MsiLogFileName);

                        string pathToBatchFile = Path.Combine(@"\\127.0.0.1\ADMIN$", GlobalStrings.UninstallBatchFile) + " " + GlobalStrings.ProductUninstallID;

                        try
                        {
                            CopyFilesRequiredForWmi(remoteUnc, target, filesForUninstall).Wait();
                        }
                        catch (Exception ex)
                        {
                            errorOutput.WriteLine($"Error in remote uninstall for target: {target} Error: {ex}.");
                            // A copy failure on one address moves on to the next address instead
                            // of ending the uninstall.
                            continue;
                        }

                        ret = InvokeWithWMI(ipAdd.ToString(), target, pathToBatchFile, output, errorOutput, uncPathToMsiLog);
                        if (ret)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorOutput.WriteLine($"Error in remote uninstall for target: {target} Error: {ex}.");

                return false;
            }

            return ret;
        }
    }
}
