using System;
using System.Collections.Generic;
using System.Net;
using DrameRex.Business.UserLogin;
using DrameRex.Business.Wrappers;
using Common.Logging;
using Microsoft.Win32;
using System.Linq;

namespace DrameRex.Business.Detectors
{
    /// <summary>
    /// Detects agent installation via the registry on a remote machine.
    /// </summary>
    public class RemoteRegistryDetector : IDetector
    {
        private readonly IRegistryKey _registryKeyWrapper;
        private readonly IUserLoginFactory _userLoginFactory;

        /// <summary>
        /// Logger.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger("RemoteRegistryDetector");

        public string RegistryKeyToFind { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteRegistryDetector" /> class.
        /// </summary>
        /// <param name="registryKeyToFind">The registry key to find.</param>
        public RemoteRegistryDetector(string registryKeyToFind)
            :this(registryKeyToFind, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteRegistryDetector" /> class.
        /// </summary>
        /// <param name="registryKeyToFind">The registry key to find.</param>
        /// <param name="userLoginFactory">User login factory.</param>
        /// <param name="registryKeyWrapper">The registry key wrapper.</param>
        internal RemoteRegistryDetector(string registryKeyToFind, IUserLoginFactory userLoginFactory, IRegistryKey registryKeyWrapper)
        {
            RegistryKeyToFind = registryKeyToFind;
            _userLoginFactory = userLoginFactory ?? new UserLoginFactory();
            _registryKeyWrapper = registryKeyWrapper ?? new RegistryKeyWrapper();
        }

        public bool? Detect(string endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            // A missing key is a setup error, so it throws before the try block and reaches the
            // caller instead of becoming null.
            if (string.IsNullOrWhiteSpace(RegistryKeyToFind))
            {
                throw new ArgumentException("A registry key to search must be supplied");
            }

            if (string.IsNullOrWhiteSpace(endPoint))
            {
                endPoint = "localhost";
            }
            
            string username = networkCredential == null ? Environment.UserName : networkCredential.UserName;
            Logger.Debug($"Beginning registry detection endpoint: \"{endPoint}\"| user: \"{username}\"| {this}");

            CredentialCache cache = null;
            System.Uri uri = null;

            if (networkCredential != null)
            {
                cache = new CredentialCache();
                // The admin-share URI serves only as the cache key. The finally block removes the
                // entry again.
                uri = new Uri(@"\\" + endPoint + @"\admin$");
                cache.Add(uri, "Basic", networkCredential);
            }

            IUserLogin userLogin = null;
            try
            {
                //// checking for null is purposely done before the registry call
                //// because this can also be used to revert impersonation
                if (!string.IsNullOrEmpty(networkCredential?.UserName))
                {
                    userLogin = _userLoginFactory.CreateUserLogin(endPoint, networkCredential);
                }

                // Both views are opened because a 32-bit install on a 64-bit machine writes under
                // the redirected 32-bit view.
                IRegistryKey regService32 = _registryKeyWrapper.OpenRemoteBaseKey(RegistryHive.LocalMachine,
                    endPoint, RegistryView.Registry32);
                IRegistryKey regService64 = _registryKeyWrapper.OpenRemoteBaseKey(RegistryHive.LocalMachine,
                   endPoint, RegistryView.Registry64);

                IRegistryKey actual32Key = regService32.OpenSubKey(RegistryKeyToFind);
                IRegistryKey actual64Key = regService64.OpenSubKey(RegistryKeyToFind);

                // An absent key leaves nothing after the colon in its label.
                string sFoundRegKey32 = "32-bit registry key: " + (actual32Key != null ? actual32Key.Name : null);
                string sFoundRegKey64 = "64-bit registry key: " + (actual64Key != null ? actual64Key.Name : null);

                Logger.Debug($"\"{sFoundRegKey32}\" | \"{sFoundRegKey64}\"");

                if (messageCallback != null)
                {
                    messageCallback.Invoke(sFoundRegKey32);
                }

                if (messageCallback != null)
                {
                    messageCallback.Invoke(sFoundRegKey64);
                }

                // True if the key exists in either view and false if in neither. Null is returned
                // only when a call throws.
                return (actual32Key != null || actual64Key != null);
            }
            catch (Exception ex)
            {
                string sRegInfo = $"Remote registry call failed. Verify that the remote registry service is enabled and running on the target machine. - {ex}";

                Logger.Debug(sRegInfo);
                if (messageCallback != null)
                {
                    messageCallback.Invoke(sRegInfo);
                }
            }
            finally
            {
                if (cache != null)
                {
                    Logger.Debug("Clearing credential cache");
                    cache.Remove(uri, "Basic");
                }

                if (userLogin != null)
                {
                    userLogin.Dispose();
                }
            }

            return null;
        }

        public bool? Detect(IPAddress endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            try
            {
                // The registry is reached by host name, so the address is reverse-resolved first;
                // a failed lookup returns null.
                String sHostName = Dns.GetHostEntry(endPoint).HostName;

                return Detect(sHostName, networkCredential, messageCallback);
            }
            catch (Exception ex)
            {
                Logger.Info($"Unable to locate host name from IP address, cannot detect via registry - {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return $"Registry Key to Find: \"{RegistryKeyToFind}\"";
        }
    }
}
