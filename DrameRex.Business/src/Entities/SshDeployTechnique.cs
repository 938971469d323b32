/*
 * Deploys the agent to a remote machine over SSH, using a communicator from the injected factory.
 * Install copies a renamed package and an install shell script into CurrentRemotePath, runs the
 * script with sudo, then removes the package. Uninstall runs the agent daemon's uninstall command
 * and falls back to a second daemon path. Each operation connects, works and disconnects inside
 * one using block. Success comes from ExecuteSSH, which is given the text expected on success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

using Common.Logging;

using DrameRex.Domain;
using DrameRex.Business.Ssh;

namespace DrameRex.Business.Entities
{
    public class SshDeployTechnique : RemoteTechniqueBase
    {
        /// <summary>
        /// Each call creates a new communicator from this factory. The field is internal and not
        /// readonly, so it can be replaced after construction.
        /// </summary>
        internal ISshCommunicationFactory communicatorFactory;

        /// <summary>
        /// Uses the default SshCommunicationFactory.
        /// </summary>
        public SshDeployTechnique() : this(new SshCommunicationFactory()) { }
        // Creates a deploy technique that uses the given factory for its SSH communication.
        public SshDeployTechnique(ISshCommunicationFactory communicationFactory)
        {
            this.communicatorFactory = communicationFactory;
        }
        /// <summary>
        /// The remote directory for uploads. The default "." is relative to the directory the SSH
        /// session starts in.
        /// </summary>
        public string CurrentRemotePath { get; set; } = ".";
        private static ILog Logger { get; } = LogManager.GetLogger("SshDeployTechnique");
        /// <summary>
        /// Local path of the package to upload, fixed at construction from the install folder.
        /// </summary>
        internal readonly string InstallationPackage = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.BootstrapperMac);

        /// <summary>
        /// Throws ArgumentNullException for a null target, an empty SiriusChannel or a null writer.
        /// It returns true only when both copies and the install command succeed.
        /// </summary>
        public override async Task<bool> InstallToSingleTarget(ITargetMachine targetMachine, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            if (targetMachine == null)
            {
                throw new ArgumentNullException(nameof(targetMachine));
            }
            if (string.IsNullOrEmpty(targetMachine.SiriusChannel))
            {
                throw new ArgumentNullException(nameof(targetMachine.SiriusChannel));
            }
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            if (errorOutput == null)
            {
                throw new ArgumentNullException(nameof(errorOutput));

            }
            // Can't install to localhost.
            if (IsTargetLocal(targetMachine))
            {
                Logger.Warn($"{this}Target: {targetMachine} is local, skipping over");
                var msg = $"{targetMachine} is local, skipping SSH";
                errorOutput.WriteLine(msg);
                return false;
            }

            using (ISshCommunication communicator = this.communicatorFactory.CreateInstance())
            {
                communicator.StandardOutput = output;
                communicator.ErrorOutput = errorOutput;
                bool copySuccessful = false, deploySuccessful = false;
                // The account token is embedded in the uploaded name. A package named agent.pkg
                // with token T1 becomes agent_[T1]__.pkg, stored at ./agent_[T1]__.pkg with the
                // default path.
                string remotePackageFileName = GlobalStrings.BootstrapperMac.Replace(".pkg", "_[" + targetMachine.AccountToken + "]__.pkg");
                string remoteInstallerPath = this.CurrentRemotePath + "/" + remotePackageFileName;
                communicator.Connect(targetMachine);

                copySuccessful = await communicator.CopyFileToEndpoint(this.CurrentRemotePath, this.InstallationPackage, remotePackageFileName, targetMachine, cancelToken);
                if (copySuccessful)
                {
                    string localFile = Path.Combine(Common.RemotePushInstallDirectory, GlobalStrings.MacInstalShell);
                    string remoteShellFilePath = this.CurrentRemotePath + "/" + GlobalStrings.MacInstalShell;
                    // The shell script is sent only after the package copy succeeded, and its
                    // result overwrites copySuccessful.
                    copySuccessful = await communicator.CopyFileToEndpoint(this.CurrentRemotePath, localFile, GlobalStrings.MacInstalShell, targetMachine, cancelToken);
                    if (copySuccessful)
                    {
                        // NebulaUri and AccountToken are single-quoted, so spaces or shell
                        // characters in them reach the script as one argument each.
                        string command = $"sudo bash {remoteShellFilePath} {QuoteForShell(targetMachine.NebulaUri)} {QuoteForShell(targetMachine.AccountToken)} \n"; //Need newline to terminate bash command
                        // ExecuteSSH blocks, so it runs on a thread-pool task. The admin password
                        // is passed along with the expected success text.
                        deploySuccessful = await Task.Factory.StartNew(() => communicator.ExecuteSSH(command, cancelToken, "The software was successfully installed", targetMachine.RemoteAdminCredentials.Password));
                    }
                }

                if (copySuccessful)
                {
                    // At this point copySuccessful holds the script copy's result, so the package
                    // is removed only when both uploads worked.
                    communicator.DeleteRemoteFile(remoteInstallerPath);
                }

                communicator.Disconnect();

                return copySuccessful && deploySuccessful;
            }
        }

        /// <summary>
        /// Performs the same checks as install except SiriusChannel, which uninstall does not use.
        /// It tries the current daemon path first and, if that does not report success, the second
        /// path. The result is that of the last command run.
        /// </summary>
        public override async Task<bool> UninstallFromSingleTarget(ITargetMachine targetMachine, System.Threading.CancellationToken cancelToken, TextWriter output, TextWriter errorOutput)
        {
            if (targetMachine == null)
            {
                throw new ArgumentNullException(nameof(targetMachine));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            if (errorOutput == null)
            {
                throw new ArgumentNullException(nameof(errorOutput));
            }
            if (IsTargetLocal(targetMachine))
            {
                Logger.Warn($"{this}Target: {targetMachine} is local, skipping over");
                var msg = $"{targetMachine} is local, skipping SSH";
                errorOutput.WriteLine(msg);
                return false;
            }

            using (ISshCommunication communicator = this.communicatorFactory.CreateInstance())
            {
                communicator.StandardOutput = output;
                communicator.ErrorOutput = errorOutput;
                communicator.Connect(targetMachine);
                bool deploySuccessful = false;
                string message = string.Empty;

                string command = "sudo \"/Library/Application Support/Draberia/Draberia Endpoint Agent/EndpointAgentDaemon\" -uninstall";
                Logger.Info("Execute command " + command);
                // Success requires the output to match "Endpoint agent uninstall complete.", which
                // is a different expected text from the second command's.
                deploySuccessful = await Task.Factory.StartNew(() => communicator.ExecuteSSH(command, cancelToken, "Endpoint agent uninstall complete.", out message, targetMachine.RemoteAdminCredentials.Password));
                Logger.Info(String.Format("Command completed: {0}", deploySuccessful));

                // The second daemon's command runs only when the first did not succeed, and it is
                // checked against its own success text.
                if (!deploySuccessful)
                {
                    string legacyOutput = string.Empty;
                    string legacyCommand = "sudo \"/Library/Application Support/Draberia/NebulaAgent/NebulaAgentDaemon\" -uninstall";
                    Logger.Info("Execute command " + legacyCommand);
                    deploySuccessful = await Task.Factory.StartNew(() => communicator.ExecuteSSH(legacyCommand, cancelToken, "Uninstall complete", out legacyOutput, targetMachine.RemoteAdminCredentials.Password));
                    Logger.Info(String.Format("Legacy command completed: {0}", deploySuccessful));
                }
                communicator.Disconnect();
                return deploySuccessful;
            }
        }

        // Wraps a value in single quotes so the remote shell passes it as one literal argument.
        private static string QuoteForShell(object value)
        {
            // A null value becomes ''. Each single quote is closed, escaped and reopened, so
            // O'Brien becomes 'O'\''Brien'.
            string text = value?.ToString() ?? string.Empty;
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }
}
