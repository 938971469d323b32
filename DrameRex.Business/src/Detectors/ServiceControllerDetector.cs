using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common.Logging;
using DrameRex.Business.UserLogin;
using DrameRex.Business.Wrappers;

namespace DrameRex.Business.Detectors
{
    /// <summary>
    /// Reports found when any name in ServicesToFind matches an installed service name, ignoring
    /// case. Any failure to read the service list gives null rather than false.
    /// </summary>
    public class ServiceControllerDetector : IDetector
    {
        private static ILog Logger { get; } = LogManager.GetLogger("ServiceControllerDetector");

        public IList<string> ServicesToFind { get; set; } = new List<string>();

        private readonly IServiceControllerWrapper _serviceController;
        private readonly IUserLoginFactory _userLoginFactory;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="servicesToFind">List of services to try to find. Detection considered a success if any one
        /// of these services is discovered on the target endpoint</param>
        /// <param name="serviceController">Service controller wrapper</param>
        /// <param name="userLoginFactory">Factory that produces logins to an IPC$ share</param>
        public ServiceControllerDetector(IList<string> servicesToFind, IServiceControllerWrapper serviceController,
            IUserLoginFactory userLoginFactory)
        {
            // Set our services to find
            ServicesToFind = servicesToFind;

            // Ensure sane configuration
            _serviceController = serviceController ??
                throw new ArgumentNullException(nameof(serviceController), "A valid service controller must be supplied");
            // Only the service controller is required. A null login factory falls back to the
            // default UserLoginFactory.
            _userLoginFactory = userLoginFactory ?? new UserLoginFactory();
        }

        /// <summary>
        /// Detect presence of a service
        /// </summary>
        /// <param name="endPoint">Host name or IP address to check for products on. If empty or null it will check
        /// the localhost</param>
        /// <param name="networkCredential">Credentials used to access network local to <paramref name="endPoint"/>
        /// If null then default credentials will be used</param>
        /// <param name="messageCallback">Optional callback used to give feedback on what is going on</param>     
        /// <returns>True if any one of the <see cref="ServicesToFind"/> is present, false if not
        /// null if detection couldn't take place</returns>
        public bool? Detect(string endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            // This is checked on every call rather than in the constructor, because ServicesToFind
            // can be replaced after construction. Both null and empty throw instead of returning
            // null.
            if ((ServicesToFind == null) || (!ServicesToFind.Any()))
            {
                throw new Exception("At least one service to find must be specified");
            }

            // If end point name isn't supplied just check the local host
            if (string.IsNullOrWhiteSpace(endPoint))
            {
                endPoint = "localhost";
            }

            // Set up domain credentials if necessary
            CredentialCache credentialCache = null;
            Uri remoteUri = null;
            if (networkCredential != null)
            {
                credentialCache = new CredentialCache();
                // The URI is kept so that the finally block can remove the same cache entry it
                // added.
                remoteUri = new Uri(@"\\" + endPoint + @"\ipc$");
                // Associate these credentials with the domain and the basic authorization protocol
                credentialCache.Add(remoteUri, "Basic", networkCredential);
            }

            // Attempt to get a handle on the service controller of the end point
            IServiceControllerWrapper[] machineServices;
            // Without a credential, the log shows the process user, because that identity is the
            // one used.
            var userInfo = networkCredential == null ? Environment.UserName : networkCredential.UserName;
            var startMsg = $"Beginning remote service detection endpoint: \"{endPoint}\"| " +
                           $"user: \"{userInfo}\"| {this}";

            Logger.Debug(startMsg);
            IUserLogin userLogin = null;
            // The IPC$ login and the GetServices call share one try block. A failed login is
            // therefore reported as null (unknown), the same as a failed lookup.
            try
            {
                // Need to log into an IPC$ share to facilitate sending service commands
                if (!string.IsNullOrEmpty(networkCredential?.UserName))
                {
                    // A login is made only when a user name is present. A credential with an empty
                    // user name runs as the current user. The login must stay open until
                    // GetServices returns, which is why it is disposed in finally.
                    userLogin = _userLoginFactory.CreateUserLogin(endPoint, networkCredential);
                }

                machineServices = _serviceController.GetServices(endPoint);
            }
            catch (Exception exc)
            {
                var message = $"Service Controller call failed. {exc}";
                Logger.Debug(message);
                messageCallback?.Invoke(message);
                // Null tells the caller that presence could not be determined. It is not a
                // negative result.
                return null;
            }
            finally
            {
                // Remove credentials if we had to set them for a domain login
                credentialCache?.Remove(remoteUri, "Basic");

                // Dispose of the IPC$ login
                userLogin?.Dispose();
            }

            // Tell caller if at least one of the services they were interested in was found
            var result = machineServices != null && machineServices.Any(w =>
                             ServicesToFind.Contains(w.ServiceName, StringComparer.InvariantCultureIgnoreCase));

            // A null service array counts as not found (false), not unknown.
            Logger.Debug("Remote service detection on endpoint: \"" + endPoint + "\"" +
                         (result ? "succeeded" : "failed"));
            return result;
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="networkCredential"></param>
        /// <param name="messageCallback"></param>
        /// <returns></returns>
        public bool? Detect(IPAddress endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            return Detect(endPoint.ToIP6SafeString(), networkCredential, messageCallback);
        }

        /// <summary>
        /// Description
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            // Specified services
            if (ServicesToFind?.Any() == true)
            {
                // The start log message embeds this text. It is empty when no services are set.
                sb.Append("Services to find: {" + string.Join(",", ServicesToFind.ToArray()) + "}");
            }

            return sb.ToString();
        }
    }
}
