using System;
using System.Net;

namespace DrameRex.Business
{
    /// <summary>
    /// Encapsulates the ability to log in and out of an endpoint e.g. via an IPC$ shared resource
    /// </summary>
    public interface IUserLogin : IDisposable
    {
        /// <summary>
        /// Disposing an instance logs out, so keep it alive only while access is needed.
        /// </summary>
        string EndPoint { get; }
        NetworkCredential Credentials { get; }
        string Domain { get; }
        string UserName { get; }
        string Password { get; }
    }
}
