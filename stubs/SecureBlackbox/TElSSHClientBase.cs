// Stand-in for the commercial SecureBlackbox library (no registry serves it): what the simple SSH
// and SFTP clients share (address, account, host-key check, open/close), handed on to SSH.NET.
using System;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using SBSSHCommon;
using SBSSHKeyStorage;

namespace SecureBlackbox
{
    /// <summary>
    /// Connection settings and life cycle of one SSH connection.
    /// </summary>
    public abstract class TElSSHClientBase : IDisposable
    {
        /// <summary>Host name or IP address of the server.</summary>
        public string Address { get; set; }

        /// <summary>TCP port of the server.</summary>
        public int Port { get; set; } = 22;

        /// <summary>Account name.</summary>
        public string Username { get; set; }

        /// <summary>Account password (password and keyboard-interactive authentication).</summary>
        public string Password { get; set; }

        /// <summary>Protocol versions allowed; only SSH-2 can be spoken.</summary>
        public TSSHVersions Versions { get; set; } = TSSHVersions.SSH2;

        /// <summary>Asked to trust the server's host key; without a handler no key is trusted.</summary>
        public event TSSHKeyValidateEvent OnKeyValidate;

        /// <summary>True while the connection is open.</summary>
        public virtual bool Active => Client != null && Client.IsConnected;

        /// <summary>True once disposed.</summary>
        public bool IsDisposed { get; private set; }

        internal BaseClient Client { get; private set; }

        internal abstract BaseClient CreateClient(ConnectionInfo info);

        /// <summary>
        /// Connects and authenticates; throws when the server cannot be reached, its key is not
        /// trusted, the account is refused or the connection is not open within the client's
        /// timeout (under Mono SSH.NET's own wait does not end at it).
        /// </summary>
        public virtual void Open()
        {
            if ((Versions & TSSHVersions.SSH2) == 0)
            {
                throw new NotSupportedException("Only SSH-2 is supported");
            }
            var keyboard = new KeyboardInteractiveAuthenticationMethod(Username);
            keyboard.AuthenticationPrompt += (s, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    prompt.Response = Password;
                }
            };
            var info = new ConnectionInfo(Address, Port, Username, new PasswordAuthenticationMethod(Username, Password ?? string.Empty), keyboard);
            Client = CreateClient(info);
            Client.HostKeyReceived += Client_HostKeyReceived;
            var client = Client;
            var connect = Task.Run(() => client.Connect());
            if (Task.WhenAny(connect, Task.Delay(info.Timeout)).GetAwaiter().GetResult() != connect)
            {
                Client = null;
                client.Dispose();
                throw new SshOperationTimeoutException($"No SSH connection to {Address}:{Port} within {info.Timeout}");
            }
            connect.GetAwaiter().GetResult();
        }

        private void Client_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            bool validate = false;
            OnKeyValidate?.Invoke(this, new TElSSHKey(), ref validate);
            e.CanTrust = validate;
        }

        /// <summary>
        /// Closes the connection; with <paramref name="silent"/> errors while closing are ignored.
        /// </summary>
        public virtual void Close(bool silent)
        {
            try
            {
                Client?.Disconnect();
            }
            catch (Exception) when (silent)
            {
            }
        }

        /// <summary>
        /// Closes the connection and frees it.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            Close(true);
            Client?.Dispose();
            IsDisposed = true;
        }
    }
}
