namespace DrameRex.Business
{
    using System;
    using System.Net.Security;
    using System.Security.Permissions;
    using System.Security.Principal;
    using Microsoft.Win32.SafeHandles;
    using Domain;
    using System.Net;
    using global::Common.Logging;
    using System.Management;
    using System.ServiceProcess;

    #region Base Authentication Class for Client Access ==============================================================
    /// <summary>
    /// Authentication boilderplate for all clients remote operations
    /// </summary>
    public abstract class UserLoginBase : IUserLogin, IDisposable
    {
        #region implementation of IDisposal
        //this is required to be implemented through the IDisposal interface
        private bool disposed = false;
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor for use in remote sytem environments
        /// </summary>
        /// <param name="endpoint">IP Address of target</param>
        /// <param name="networkCredential">Network Credentials of endpoint</param>
        public UserLoginBase(string endpoint, NetworkCredential networkCredential)
        {
            //local assignmments to the endpoint details
            this.EndPoint = endpoint;
            // May be null; Domain, UserName and Password then return empty text instead of
            // throwing.
            this.Credentials = networkCredential;
        }
        #endregion

        #region working properties
        /// <summary>
        /// IP Address of endpoint
        /// </summary>
        public string EndPoint { get; }

        /// <summary>
        /// Plaintext Network Credentials of remote endpoint
        /// </summary>
        public NetworkCredential Credentials { get; }
        #endregion
        #region wrapper accessors to existing internal vars
        /// <summary>
        /// repressents the remote domain of the endpoint for authentication and access
        /// </summary>
        public string Domain { get { return Credentials == null ? string.Empty : Credentials.Domain; }  }
        /// <summary>
        /// repressents the remote username for authentication and access
        /// </summary>
        public string UserName { get { return Credentials == null ? string.Empty : Credentials.UserName; } }
        /// <summary>
        /// wrapper to access the plaintext password
        /// </summary>
        public string Password { get { return Credentials == null ? string.Empty : Credentials.Password; } }
        #endregion

        #region Required Insterface Implementation

        #region IDisposal Implementation
        /// <summary>
        /// interface disposal to free memory
        /// </summary>
        public void Dispose()
        {
            // Passing true tells overrides the call came from Dispose, so managed resources may
            // also be released.
            Dispose(true);
            // Once disposed, any finalizer a derived class adds need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides release their own resources and then call this base, which only marks the
        /// object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so cleanup in this chain runs at most once.
            if (disposed)
                return;
            disposed = true;
        }
        #endregion
        #endregion
    }
    #endregion
}
