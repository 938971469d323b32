using System;

namespace DrameRex.Domain
{
    /// <summary>
    /// Carries the account read after a sign-in.
    /// </summary>
    public class AccountInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for the account.
        /// </summary>
        public AccountInfoEventArgs(NebulaAccountInformation accountInfo)
        {
            AccountInfo = accountInfo;
        }

        /// <summary>The account.</summary>
        public NebulaAccountInformation AccountInfo { get; }
    }
}
