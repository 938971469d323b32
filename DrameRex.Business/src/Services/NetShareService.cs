using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Domain;

namespace DrameRex.Business.Services
{
    #region Network share service ====================================================================================
    /// <summary>
    /// Copies files to a remote share (\\host\ADMIN$). On Windows the first copy connects to the
    /// share with the target's admin credentials (WNetAddConnection2); Dispose waits for the
    /// copies still running and then drops that connection.
    /// </summary>
    public class NetShareService : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger("NetShareService");

        private const int ResourceTypeDisk = 1;

        private readonly string remoteUnc;
        private readonly List<Task> copies = new List<Task>();
        private readonly object sync = new object();
        private bool connected;

        #region Constructor
        /// <summary>
        /// Creates the service for the share remoteUnc.
        /// </summary>
        public NetShareService(string remoteUnc)
        {
            this.remoteUnc = remoteUnc;
        }
        #endregion

        #region Copy
        /// <summary>
        /// Copies localFile into the share under its own name, replacing a file there. Connects
        /// first when this is the first copy. The returned task carries any copy failure.
        /// </summary>
        public Task CopyFileToRemoteAdminShare(string localFile, ITargetMachine target)
        {
            Connect(target.RemoteAdminCredentials);
            var destination = Path.Combine(remoteUnc, Path.GetFileName(localFile));
            var copy = Task.Run(() =>
            {
                Logger.Debug($"Copying \"{localFile}\" to \"{destination}\"");
                File.Copy(localFile, destination, true);
            });
            lock (sync)
            {
                copies.Add(copy);
            }

            return copy;
        }

        /// <summary>
        /// Connects once to the share with credentials that carry a user name, on Windows only;
        /// otherwise the current identity is used. A failed connection throws.
        /// </summary>
        private void Connect(NetworkCredential credentials)
        {
            lock (sync)
            {
                if (connected || string.IsNullOrEmpty(credentials?.UserName) || Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return;
                }

                var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = remoteUnc };
                var userName = string.IsNullOrEmpty(credentials.Domain) ? credentials.UserName : credentials.Domain + "\\" + credentials.UserName;
                var result = WNetAddConnection2(resource, credentials.Password, userName, 0);
                if (result != 0)
                {
                    throw new Win32Exception(result, $"Unable to connect to \"{remoteUnc}\" as \"{userName}\"");
                }

                connected = true;
            }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Waits for the copies started, then drops the connection made. Copy failures are left
        /// to the tasks that carry them.
        /// </summary>
        public void Dispose()
        {
            Task[] running;
            lock (sync)
            {
                running = copies.ToArray();
            }

            try
            {
                Task.WaitAll(running);
            }
            catch (AggregateException)
            {
            }

            if (connected)
            {
                var result = WNetCancelConnection2(remoteUnc, 0, true);
                if (result != 0)
                {
                    Logger.Warn($"Unable to disconnect from \"{remoteUnc}\": {new Win32Exception(result).Message}");
                }

                connected = false;
            }
        }
        #endregion

        #region Native
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
        #endregion
    }
    #endregion
}
