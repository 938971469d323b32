// Stand-in for the commercial SecureBlackbox library (no registry serves it): the licence-key
// setter that SshCommunication.InitSSB calls. It takes the key and checks nothing.
namespace SBUtils
{
    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class __Global
    {
        /// <summary>
        /// Takes the licence key for the library.
        /// </summary>
        public static void SetLicenseKey(string key)
        {
        }
    }
}
