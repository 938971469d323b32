// Stand-in for the commercial SecureBlackbox library (no registry serves it): the licence-key
// setter that SshCommunication.InitSSB calls. It keeps the key it is given and checks nothing.
namespace SBUtils
{
    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class __Global
    {
        /// <summary>
        /// The key last handed to <see cref="SetLicenseKey"/>.
        /// </summary>
        public static string LicenseKey { get; private set; }

        /// <summary>
        /// Takes the licence key for the library.
        /// </summary>
        public static void SetLicenseKey(string key)
        {
            LicenseKey = key;
        }
    }
}
