// Stand-in for the commercial SecureBlackbox library (no registry serves it): the SSH client
// SshCommunication uses to run commands in a terminal on the host, handed on to SSH.NET.
using System;
using System.Text;
using System.Threading;
using Renci.SshNet;
using SBSSHCommon;
using SecureBlackbox;

namespace SBSimpleSSH
{
    /// <summary>
    /// Runs one command at a time in a terminal on the server (so sudo can ask for a password);
    /// its output arrives through <see cref="OnReceive"/>, its end through
    /// <see cref="OnCommandCompleted"/>.
    /// </summary>
    public class TElSimpleSSHClient : TElSSHClientBase
    {
        private static readonly TimeSpan EndingCommandWait = TimeSpan.FromSeconds(2);

        private ShellStream terminal;

        private Thread terminalReader;

        /// <summary>Text written by the running command.</summary>
        public event TSSHTextEvent OnReceive;

        /// <summary>The running command has ended and its terminal is closed.</summary>
        public event EventHandler OnCommandCompleted;

        internal override BaseClient CreateClient(ConnectionInfo info)
        {
            return new SshClient(info);
        }

        /// <summary>
        /// Starts <paramref name="command"/> in a new terminal (ending any command still running)
        /// and returns at once.
        /// </summary>
        public void Execute(string command)
        {
            EndCommand();
            var stream = ((SshClient)Client).CreateShellStream("vt100", 1000, 50, 0, 0, 65536);
            terminal = stream;
            terminalReader = new Thread(() => ReadTerminal(stream)) { IsBackground = true };
            terminalReader.Start();
            // The login shell leaves with the command's exit status, which closes the terminal.
            stream.Write(command.TrimEnd() + "; exit\n");
            stream.Flush();
        }

        /// <summary>
        /// Types <paramref name="text"/> into the running command's terminal.
        /// </summary>
        public void SendText(string text)
        {
            terminal.Write(text);
            terminal.Flush();
        }

        private void ReadTerminal(ShellStream stream)
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[4096];
            var chars = new char[4097];
            try
            {
                int read;
                while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    int count = decoder.GetChars(bytes, 0, read, chars, 0);
                    OnReceive?.Invoke(this, new string(chars, 0, count));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            if (ReferenceEquals(stream, terminal))
            {
                OnCommandCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        private void EndCommand()
        {
            var stream = terminal;
            terminal = null;
            // A command that has written its last output is about to close its terminal itself,
            // and SSH.NET deadlocks when the terminal is disposed while the server closes it; so
            // the terminal is disposed only when it is still open after a short wait.
            if (stream != null && !terminalReader.Join(EndingCommandWait))
            {
                stream.Dispose();
            }
        }

        /// <inheritdoc />
        public override void Close(bool silent)
        {
            EndCommand();
            base.Close(silent);
        }
    }
}
