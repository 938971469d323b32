using System;
using System.Net;

namespace DrameRex.Business.UserLogin
{
    #region User login factory =======================================================================================
    /// <summary>
    /// Creates the login the detectors and techniques hold while they reach an endpoint.
    /// </summary>
    public class UserLoginFactory : IUserLoginFactory
    {
        /// <summary>
        /// A credential with a user name on Windows gives an <see cref="ImpersonationUserLogin"/>,
        /// so the calls that follow reach the endpoint as that user. Without a user name the
        /// current identity is used, and off Windows (no LogonUser) the credential is only
        /// carried: both give a <see cref="DefaultUserLogin"/>.
        /// </summary>
        public IUserLogin CreateUserLogin(string endpoint, NetworkCredential networkCredential)
        {
            if (!string.IsNullOrEmpty(networkCredential?.UserName) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return new ImpersonationUserLogin(endpoint, networkCredential);
            }

            return new DefaultUserLogin(endpoint, networkCredential);
        }
    }
    #endregion
}
