using System;
using System.Text;
using System.Threading;
using DrameRex.Domain;
using SBSimpleSftp;
using SBSimpleSSH;
using SBSSHCommon;

namespace DrameRex.Business
{
    internal partial class SshCommunication
    {
        #region Fields

        private const int DefaultSshPort = 22;

        /// <summary>
        /// Text of the prompt sudo shows when it wants the password ("Password:" on a Mac).
        /// </summary>
        private const string PasswordPrompt = "password";

        private string commandPassword;
        private int promptSearchStart;

        #endregion

        #region Connection

        /// <summary>
        /// Opens the SSH and SFTP sessions to the machine's address (IP address, else host name;
        /// "host:port" names its own port) with its admin credentials. Throws when either fails.
        /// </summary>
        public void Connect(ITargetMachine machine, int? port = null, bool ssh1 = true, bool ssh2 = true, bool forceCompletion = false)
        {
            if (SSHClient != null && SSHClient.Active)
            {
                if (!forceCompletion)
                {
                    return;
                }
                Disconnect();
            }
            if (!IsLicenseKeyValid && !InitSSB())
            {
                throw new InvalidOperationException("SecureBlackbox licence key is not valid");
            }

            string address = string.IsNullOrEmpty(machine.IPAddress) ? machine.HostName : machine.IPAddress;
            string[] parts = address.Split(':');
            string host = parts.Length == 2 ? parts[(int)AddressParts.HostName] : address;
            int sshPort = port ?? (parts.Length == 2 ? int.Parse(parts[(int)AddressParts.Port]) : DefaultSshPort);
            TSSHVersions versions = (ssh1 ? TSSHVersions.SSH1 : TSSHVersions.None) | (ssh2 ? TSSHVersions.SSH2 : TSSHVersions.None);

            SSHClient = new TElSimpleSSHClient
            {
                Address = host,
                Port = sshPort,
                Username = machine.RemoteAdminCredentials?.UserName,
                Password = machine.RemoteAdminCredentials?.Password,
                Versions = versions
            };
            SSHClient.OnKeyValidate += Client_OnKeyValidate;
            SSHClient.OnReceive += SSHClient_OnReceive;
            SSHClient.OnCommandCompleted += SSHClient_OnCommandCompleted;

            SFTPClient = new TElSimpleSFTPClient
            {
                Address = host,
                Port = sshPort,
                Username = machine.RemoteAdminCredentials?.UserName,
                Password = machine.RemoteAdminCredentials?.Password,
                Versions = versions
            };
            SFTPClient.OnKeyValidate += Client_OnKeyValidate;

            try
            {
                SSHClient.Open();
                SFTPClient.Open();
            }
            catch (Exception ex)
            {
                LogError($"Unable to connect to {host}:{sshPort}", ex);
                throw;
            }
            LogMessage(Logger.Info, $"Connected to {host}:{sshPort}");
        }

        /// <summary>
        /// Closes both sessions; safe to call when Connect failed or was never called.
        /// </summary>
        public void Disconnect()
        {
            if (SFTPClient != null && SFTPClient.Active)
            {
                SFTPClient.Close(true);
            }
            if (SSHClient != null && SSHClient.Active)
            {
                SSHClient.Close(true);
                Logger.Info("Disconnected");
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs the command in a terminal on the machine, typing the password when sudo asks for
        /// it, and reads its output until the success message appears (true), or the command ends,
        /// the password is refused, the time runs out or the token is cancelled (false).
        /// </summary>
        public bool ExecuteSSH(string command, CancellationToken? cancelToken, string successMessage, string password = null, int timeoutMilliSeconds = 60000)
        {
            CompleteMessage = new StringBuilder();
            SuccessString = successMessage;
            Success = false;
            RemoteOperationComplete = false;
            commandPassword = password;
            promptSearchStart = 0;
            WaitForPrompt = string.IsNullOrEmpty(password) ? null : PasswordPrompt;
            AllCommandsSent = WaitForPrompt == null;

            if (SSHClient == null || !SSHClient.Active)
            {
                LogMessage(Logger.Error, "Not connected, cannot run the command");
                return false;
            }

            using (SSHTimer = new System.Timers.Timer(timeoutMilliSeconds) { AutoReset = false })
            {
                SSHTimer.Elapsed += SSHTimer_Elapsed;
                SSHClient.Execute(command);
                SSHTimer.Start();
                while (!RemoteOperationComplete)
                {
                    if (cancelToken?.IsCancellationRequested == true)
                    {
                        LogMessage(Logger.Warn, "Command cancelled");
                        break;
                    }
                    Thread.Sleep(50);
                }
                SSHTimer.Stop();
            }
            Logger.Debug($"Command output: {CompleteMessage}");
            return Success;
        }

        private void SSHClient_OnReceive(object sender, string text)
        {
            string received;
            lock (CompleteMessage)
            {
                CompleteMessage.Append(text);
                received = CompleteMessage.ToString();
            }
            LogMessage(Logger.Debug, text.TrimEnd());

            if (WaitForPrompt != null && received.IndexOf(WaitForPrompt, promptSearchStart, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (AllCommandsSent)
                {
                    // Asked again: the password was refused.
                    LogMessage(Logger.Error, "The password was refused");
                    RemoteOperationComplete = true;
                    return;
                }
                promptSearchStart = received.Length;
                SSHClient.SendText(commandPassword + "\n");
                AllCommandsSent = true;
            }
            if (!string.IsNullOrEmpty(SuccessString) && received.Contains(SuccessString))
            {
                Success = true;
                RemoteOperationComplete = true;
            }
        }

        private void SSHClient_OnCommandCompleted(object sender, EventArgs e)
        {
            RemoteOperationComplete = true;
        }

        private void SSHTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            LogMessage(Logger.Warn, $"Command timed out after {((System.Timers.Timer)sender).Interval} ms");
            RemoteOperationComplete = true;
        }

        #endregion
    }
}
