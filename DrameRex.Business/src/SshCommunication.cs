/*
 * Wraps SecureBlackbox SSH and SFTP clients for a remote machine. It uploads and deletes files
 * over SFTP, runs commands with captured output, and mirrors log messages and errors to optional
 * text writers. The library license must be registered once through InitSSB, and Dispose closes
 * and releases both clients.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Management;
using SBUtils;
using SBSimpleSSH;
using SBSSHCommon;
using SBSSHKeyStorage;
using SBX509;
using System.Timers;
using System.ComponentModel;
using SecureBlackbox;
using DrameRex.Domain;
using System.Runtime.ExceptionServices;
using Common.Logging;
using SBSimpleSftp;

namespace DrameRex.Business

{
    internal partial class SshCommunication : ISshCommunication, IDisposable
    {
        private static ILog Logger { get; } = LogManager.GetLogger(nameof(SshCommunication));

        private bool AllCommandsSent { get; set; }
        private string WaitForPrompt { get; set; }

        private StringBuilder CompleteMessage { get; set; }
        public TextWriter ErrorOutput { get; set; }

        private bool Success { get; set; }
        public string SuccessString { get; set; }

        public TextWriter StandardOutput { get; set; }
        private bool RemoteOperationComplete { get; set; }

        private TElSimpleSSHClient SSHClient { get; set; }
        private TElSimpleSFTPClient SFTPClient { get; set; }
        private System.Timers.Timer SSHTimer { get; set; }

        private enum AddressParts
        {
            HostName = 0,
            Port = 1
        }

        /// <summary>
        /// Registers the license key process-wide and records the outcome in IsLicenseKeyValid. A
        /// rejected key is logged and reported as false instead of being thrown.
        /// </summary>
        public static bool InitSSB()
        {
            try
            {
                SBUtils.__Global.SetLicenseKey(LicenseKey);
                IsLicenseKeyValid = true;
            }
            catch (Exception E)
            {
                Logger.Error("License key validation failure", E);
                IsLicenseKeyValid = false;
                return false;
            }
            return true;
        }




        /// <summary>
        /// The upload runs on a thread-pool thread so the caller is not blocked. The remote target
        /// is remotePath and remoteFileName joined with a forward slash. The result is always true,
        /// because a failed upload surfaces as an exception from the await.
        /// </summary>
        public async Task<bool> CopyFileToEndpoint(string remotePath, string fileToCopy, string remoteFileName, ITargetMachine target, CancellationToken cancelToken)
        {
            await Task.Run(() =>
            {
                this.SFTPClient.UploadFile(fileToCopy, remotePath + "/" + remoteFileName);
            });
            return true;
        }

        /// <summary>
        /// Does nothing when the SFTP session is not active. A missing file is skipped, and a
        /// failure during removal is logged rather than thrown.
        /// </summary>
        public void DeleteRemoteFile(string remoteFile)
        {
            if (!SFTPClient.Active) return;
            try
            {
                if (SFTPClient.FileExists(remoteFile))
                {
                    SFTPClient.RemoveFile(remoteFile);
                }
            }
            catch (Exception ex)
            {
                LogError($"Unable to delete {remoteFile}", ex);
            }
        }

        /// <summary>
        /// Runs the command through the overload without an output parameter, then hands back
        /// whatever text CompleteMessage holds afterwards, so CompleteMessage must be non-null by
        /// then.
        /// </summary>
        public bool ExecuteSSH(string command, CancellationToken? cancelToken, string successMessage, out string output, string password = null, int timeoutMilliSeconds = 60000)
        {
            var returnValue = ExecuteSSH(command, cancelToken, successMessage, password, timeoutMilliSeconds);
            output = CompleteMessage.ToString();
            return returnValue;
        }

        public static bool IsLicenseKeyValid { get; private set; } = false;
        private static string LicenseKey { get; } = "YOUR_SECUREBLACKBOX_LICENSE_KEY";

        private void Client_OnKeyValidate(object Sender, TElSSHKey ServerKey, ref bool Validate)
        {
            Validate = true;
        }

        /// <summary>
        /// Sends the message to the given log action and also echoes it to StandardOutput when one
        /// is attached.
        /// </summary>
        private void LogMessage(Action<string> logAction, string message)
        {
            logAction(message);
            if (StandardOutput != null)
            {
                StandardOutput.WriteLine(message);
            }
        }

        private void LogError(string message, Exception ex)
        {
            Logger.Error(message, ex);
            if (ErrorOutput != null)
            {
                ErrorOutput.WriteLine($"{message} - {ex}");
            }
        }

        /// <summary>
        /// Closes each client only while it is active and disposes it only if it is not already
        /// disposed, so a repeated call does no further work. The SFTP client is released before
        /// the SSH client.
        /// </summary>
        public void Dispose()
        {
            if (SFTPClient != null && !SFTPClient.IsDisposed)
            {
                if (SFTPClient.Active)
                {
                    SFTPClient.Close(true);
                }

                SFTPClient.Dispose();
            }
            if (SSHClient != null && !SSHClient.IsDisposed)
            {
                if (SSHClient.Active)
                {
                    SSHClient.Close(true);
                }

                SSHClient.Dispose();
            }
        }
    }
}
