// Stand-in for the commercial SecureBlackbox library (no registry serves it): protocol versions
// and event signatures shared by the SSH and SFTP clients.
using System;
using SBSSHKeyStorage;

namespace SBSSHCommon
{
    /// <summary>
    /// SSH protocol versions a client may speak.
    /// </summary>
    [Flags]
    public enum TSSHVersions
    {
        None = 0,
        SSH1 = 1,
        SSH2 = 2
    }

    /// <summary>
    /// Raised with the server's host key; set <paramref name="Validate"/> to trust it.
    /// </summary>
    public delegate void TSSHKeyValidateEvent(object Sender, TElSSHKey ServerKey, ref bool Validate);

    /// <summary>
    /// Raised with text the remote command wrote to its terminal.
    /// </summary>
    public delegate void TSSHTextEvent(object Sender, string Text);
}
