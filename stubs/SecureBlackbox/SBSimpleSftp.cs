// Stand-in for the commercial SecureBlackbox library (no registry serves it): the SFTP client
// SshCommunication uses to copy and remove files, handed on to SSH.NET's SftpClient.
using System.IO;
using Renci.SshNet;
using SecureBlackbox;

namespace SBSimpleSftp
{
    /// <summary>
    /// SFTP file operations over one SSH connection.
    /// </summary>
    public class TElSimpleSFTPClient : TElSSHClientBase
    {
        private SftpClient Sftp => (SftpClient)Client;

        internal override BaseClient CreateClient(ConnectionInfo info)
        {
            return new SftpClient(info);
        }

        /// <summary>
        /// Copies a local file to the remote path, replacing what is there.
        /// </summary>
        public void UploadFile(string localFile, string remoteFile)
        {
            using (var stream = File.OpenRead(localFile))
            {
                Sftp.UploadFile(stream, remoteFile, true);
            }
        }

        /// <summary>
        /// Whether the remote path exists.
        /// </summary>
        public bool FileExists(string remoteFile)
        {
            return Sftp.Exists(remoteFile);
        }

        /// <summary>
        /// Deletes the remote file.
        /// </summary>
        public void RemoveFile(string remoteFile)
        {
            Sftp.DeleteFile(remoteFile);
        }
    }
}
