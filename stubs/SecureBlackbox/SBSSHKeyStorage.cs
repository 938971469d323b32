// Stand-in for the commercial SecureBlackbox library (no registry serves it): the server host key
// handed to the key-validation event.
namespace SBSSHKeyStorage
{
    /// <summary>
    /// An SSH public key as the server presented it.
    /// </summary>
    public class TElSSHKey
    {
        internal TElSSHKey(string algorithm, string fingerprintSHA256)
        {
            Algorithm = algorithm;
            FingerprintSHA256 = fingerprintSHA256;
        }

        /// <summary>
        /// Key algorithm name, e.g. "ssh-ed25519".
        /// </summary>
        public string Algorithm { get; }

        /// <summary>
        /// Base64 SHA-256 fingerprint of the key.
        /// </summary>
        public string FingerprintSHA256 { get; }
    }
}
