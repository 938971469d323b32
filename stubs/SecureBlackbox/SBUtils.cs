// Stand-in for the commercial SecureBlackbox library (no registry serves it): the licence-key
// setter that SshCommunication.InitSSB calls. The stand-in cannot verify the library's keys, so it
// refuses every key: SSH runs only behind the licence check.
using System;

namespace SBUtils
{
    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class __Global
    {
        /// <summary>
        /// Refuses the licence key: throws for every key.
        /// </summary>
        public static void SetLicenseKey(string key)
        {
            throw new InvalidOperationException("The licence key cannot be verified");
        }
    }
}
