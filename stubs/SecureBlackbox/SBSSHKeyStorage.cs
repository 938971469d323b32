// Stand-in for the commercial SecureBlackbox library (no registry serves it): the server host key
// handed to the key-validation event; SshCommunication reads nothing from it.
namespace SBSSHKeyStorage
{
    /// <summary>
    /// An SSH public key as the server presented it.
    /// </summary>
    public class TElSSHKey
    {
        internal TElSSHKey()
        {
        }
    }
}
