using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Domain;

namespace DrameRex.Business
{
    /// <summary>
    /// A session to a target machine for running shell commands and copying files. Owners must
    /// dispose it when done. ErrorOutput and StandardOutput describe only the most recent command
    /// and may stay unset after a handshake or login failure. Both ExecuteSSH overloads default to
    /// a 60000 ms (60 second) timeout and accept a null cancellation token. They differ only in
    /// whether the command output is returned through an out parameter. CopyFileToEndpoint is
    /// asynchronous and reports success as a bool.
    /// </summary>
    public interface ISshCommunication : IDisposable
    {
        /// <summary>
        /// Standard error output of last command. Note: Will not be set in some cases e.g. if failures occurred
        /// with initial handshake or login
        /// </summary>
        TextWriter ErrorOutput { get; set; }

        /// <summary>
        /// Standard output of last command. Note: Will not be set in some cases e.g. if failures occurred
        /// with initial handshake or login
        /// </summary>
        TextWriter StandardOutput { get; set; }

        /// <summary>
        /// Successful result text e.g. "Command Successful"
        /// </summary>
        string SuccessString { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="port"><inheritdoc /></param>
        /// <param name="ssh1"><inheritdoc /></param>
        /// <param name="ssh2"><inheritdoc /></param>
        /// <param name="forceCompletion"><inheritdoc /></param>
        void Connect(ITargetMachine machine, int? port = null, bool ssh1 = true, bool ssh2 = true,
            bool forceCompletion = false);

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        void Disconnect();

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="fileToCopy"></param>
        /// <param name="remoteFileName"></param>
        /// <param name="target"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        Task<bool> CopyFileToEndpoint(string remotePath, string fileToCopy, string remoteFileName,
            ITargetMachine target, CancellationToken cancelToken);

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="remoteFile"></param>
        void DeleteRemoteFile(string remoteFile);

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancelToken"></param>
        /// <param name="successMessage"></param>
        /// <param name="output"></param>
        /// <param name="password"></param>
        /// <param name="timeoutMilliSeconds"><inheritdoc /></param>
        /// <returns></returns>
        bool ExecuteSSH(string command, CancellationToken? cancelToken, string successMessage, out string output,
            string password = null, int timeoutMilliSeconds = 60000);

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancelToken"></param>
        /// <param name="successMessage"></param>
        /// <param name="password"></param>
        /// <param name="timeoutMilliSeconds"><inheritdoc /></param>
        /// <returns></returns>
        bool ExecuteSSH(string command, CancellationToken? cancelToken, string successMessage, string password = null,
            int timeoutMilliSeconds = 60000);
    }
}
