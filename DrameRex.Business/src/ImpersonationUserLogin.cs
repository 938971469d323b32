/*
 * Runs the rest of the process thread under the supplied Windows account. The constructor logs the
 * user on with LogonUser, duplicates that token, starts impersonation with it, and then closes
 * both raw handles. Dispose ends the impersonation by undoing the stored context. The
 * impersonation starts during construction and lasts until Dispose, so callers should wrap the
 * object in a using block around the work that needs the credentials.
 */
namespace DrameRex.Business
{
    using System;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using global::Common.Logging;

    /// <summary>
    ///     Active Directory user login that can be used when impersonation is required.
    /// </summary>
    public class ImpersonationUserLogin : UserLoginBase
    {
        private static ILog Logger { get; } = LogManager.GetLogger("ImpersonationUserLogin");

        /// <summary>
        /// Holds the only link to the active impersonation; it stays non-null from construction
        /// until Dispose undoes it.
        /// </summary>
        private WindowsImpersonationContext _impersonatedUserContext;

        /// <summary>
        /// Makes a second Dispose call do nothing, so Undo and base.Dispose each run only once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The values match the Win32 LOGON32_PROVIDER_* constants passed to LogonUser; only
        /// Default is used here.
        /// </summary>
        private enum LogonProvider : uint
        {
            Default = 0,
            WinNT35 = 1,
            WinNT40 = 2,
            WinNT50 = 3
        }

        /// <summary>
        /// The values match the Win32 LOGON32_LOGON_* constants; only NewCredentials is used here.
        /// </summary>
        private enum LogonSessionType : uint
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            NetworkCleartext = 8,
            NewCredentials = 9
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserLoginBase" /> class with the supplied credentials.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="networkCredential">The network credential.</param>
        public ImpersonationUserLogin(string endpoint, NetworkCredential networkCredential) : base(endpoint, networkCredential)
        {
            // EndPoint is passed in as the domain argument of LogonUser. If the logon fails, this
            // throws before the try block, so no handle exists yet to close.
            var hNewLoginToken = ValidateParametersAndGetFirstLoginToken(EndPoint, UserName, Password);
            var hNewToken = IntPtr.Zero;
            try
            {
                // final step in allowing every api to work as designed...
                var dupeResult = DuplicateToken(hNewLoginToken, 2, ref hNewToken);
                // DuplicateToken returns zero on failure; the finally block still closes the logon
                // token.
                if (dupeResult == 0)
                {
                    throw new InvalidOperationException("DuplicateToken call to reset permissions for this token failed");
                }

                var finalWindowsIdentity = new WindowsIdentity(hNewToken);
                
                // From here until Dispose calls Undo, the calling thread runs under the duplicated
                // token's identity.
                _impersonatedUserContext = finalWindowsIdentity.Impersonate();
                if (_impersonatedUserContext == null)
                {
                    throw new InvalidOperationException("WindowsIdentity.Impersonate() failed");
                }
            }
            finally
            {
                // Both handles are closed on success and on failure. The impersonation itself is
                // held by _impersonatedUserContext, not by these raw handles.
                if (hNewLoginToken != IntPtr.Zero)
                {
                    CloseHandle(hNewLoginToken);
                    hNewLoginToken = IntPtr.Zero;
                }

                if (hNewToken != IntPtr.Zero)
                {
                    CloseHandle(hNewToken);
                    hNewToken = IntPtr.Zero;
                }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern bool LogonUser(
              string userName,
              string domain,
              string password,
              LogonSessionType logonType,
              LogonProvider logonProvider,
              out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The second argument of DuplicateToken is a SECURITY_IMPERSONATION_LEVEL; the constructor
        /// passes 2, which is SecurityImpersonation.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        private static IntPtr ValidateParametersAndGetFirstLoginToken(string domain, string username, string password)
        {
            // Drops any impersonation already active on the thread, so the logon starts from the
            // process identity.
            var returnToSelfResult = RevertToSelf();
            if (!returnToSelfResult)
            {
                Logger.Debug("RevertToSelf call to remove any prior impersonations failed.");
                throw new InvalidOperationException("RevertToSelf call to remove any prior impersonations failed");
            }

            var token = IntPtr.Zero;

            // With NewCredentials, the token keeps the caller's identity for local access and
            // presents the supplied credentials on outbound network connections.
            var loggedin = LogonUser(
                  username,
                  domain,
                  password,
                  LogonSessionType.NewCredentials, // same one runas uses
                  LogonProvider.Default, // LOGON32_PROVIDER_DEFAULT
                  out token);

            if (!loggedin)
            {
                // The Win32 error code goes only to the debug log; the thrown message names the
                // user but not the domain or the code.
                var error = Marshal.GetLastWin32Error();
                Logger.Debug(String.Format("Could not impersonate the elevated user.  LogonUser: {0}\\{1} returned error code: {2}.", domain, username, error));
                throw new InvalidOperationException(
                    string.Format(
                    "Logon for user {0} failed.",
                      username));
            }

            return token;
        }


        #region IDisposable


        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> also free managed resources. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Undo is skipped when disposing is false, so the thread is reverted only through an
            // explicit Dispose call.
            if (disposing && _impersonatedUserContext != null)
            {
                _impersonatedUserContext.Undo();
                _impersonatedUserContext.Dispose();
                _impersonatedUserContext = null;
            }

            base.Dispose(disposing);
            disposed = true;
        }

        #endregion
    }
}
