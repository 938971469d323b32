using System;
using System.Management;
using System.Net;
using Common.Logging;
using DrameRex.Business.Validation;

namespace DrameRex.Business.Detectors
{
    /// <summary>
    /// Class for detecting remote / local installation of a product via WMI.
    /// NOTE: This is a bad construct for countless reasons. The Win32_Product class is unnecessarily registered
    /// as an installer and checking this way can result in pausing all -product- services one is checking for
    /// in a loop (ick). It is included here as a reference only.
    /// </summary>
    public class WmiDetector : IDetector
    {
        private static ILog Logger { get; } = LogManager.GetLogger("WMIDetector");

        /// <summary>
        /// Compared against each Win32_Product Name using a culture-invariant, case-insensitive
        /// exact match. Partial names never match.
        /// </summary>
        public string ProductToFind { get; set; }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="productToFind">Name of a product to try to find </param>
        public WmiDetector(string productToFind)
        {
            // Set up the product name to find
            ProductToFind = productToFind;
        }

        /// <summary>
        /// Detects presence of a product on the endpoint
        /// </summary>
        /// <param name="endPoint">Endpoint to check for product installation on</param>
        /// <param name="networkCredential">Credentials </param>
        /// <param name="messageCallback">Optional callback for collecting messages on progress etc.</param>
        /// <returns>True if detected, false if not, null if unable to detect</returns>
        public bool? Detect(string endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            var machineNameValidator = new MachineNameValidator();

            // Normalize
            if (string.IsNullOrWhiteSpace(endPoint))
            {
                endPoint = "localhost";
            }

            var connection = new ConnectionOptions();

            // Without a credential, WMI connects as the current process identity.
            if (networkCredential != null)
            {
                connection.Username = networkCredential.UserName;
                connection.SecurePassword = networkCredential.SecurePassword;
                // Selects NTLM for the given domain, e.g. Domain "CORP" gives "ntlmdomain:CORP".
                // An empty authority leaves the WMI default.
                connection.Authority = string.IsNullOrEmpty(networkCredential.Domain)
                    ? string.Empty
                    : "ntlmdomain:" + networkCredential.Domain;
            }

            // Impersonate lets the remote provider act as the caller. PacketPrivacy encrypts and
            // signs the traffic. EnablePrivileges enables the caller's privileges for the call.
            connection.Impersonation = ImpersonationLevel.Impersonate;
            connection.EnablePrivileges = true;
            connection.Authentication = AuthenticationLevel.PacketPrivacy;

            // For example, endPoint "host1" gives \\host1\root\cimv2, the namespace that holds
            // Win32_Product.
            ManagementScope scope = new ManagementScope("\\\\" + endPoint + "\\root\\cimv2", connection);

            string userInfo = null;
            if (networkCredential == null)
            {
                userInfo = Environment.UserName;
            }
            else
            {
                userInfo = networkCredential.UserName;
            }

            string startMsg = $"Beginning directory detection endpoint: \"{endPoint}\"| " +
                              $"user: \"{userInfo}\"| {this}";

            Logger.Debug(startMsg);
            try
            {
                // Connecting explicitly lets connection failures be reported as null. Errors
                // raised later by the query are not caught here and reach the caller.
                scope.Connect();
                Logger.Debug($"Connection to WMI scope successful on \"{endPoint}\"");
            }
            catch (Exception exc)
            {
                Logger.Error($"Connection to WMI scope failed on \"{endPoint}\" - {exc}");
                messageCallback?.Invoke($"Unable to connect to \"{endPoint}\" via WMI: {exc}");
                return null;
            }

            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Product");
            using var searcher = new ManagementObjectSearcher(scope, query);

            // The count is logged before enumeration. Products are then checked in order until the
            // first match.
            using var productCollection = searcher.Get();
            Logger.Debug($"Beginning check of {productCollection.Count} products on \"{endPoint}\"");
            foreach (var product in productCollection)
            {
                Logger.Debug("Checking product \"" + (string)product["Name"] + "\" on \"" + endPoint + "\"");

                // Case insensitive comparison
                if (string.Equals((string)product["Name"], ProductToFind, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Current name -is- the product we are looking for
                    var details = "Located product \"" + ProductToFind + "\" on \"" + endPoint + "\"";
                    Logger.Debug(details);
                    messageCallback?.Invoke(details);
                    // Returns on the first exact match, so later products are not checked.
                    return true;
                }
            }

            Logger.Info($"{this} was not located on \"{endPoint}\"");
            // False is returned only after every listed product has been checked.
            return false;
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        /// <param name="endPoint"><inheritdoc /></param>
        /// <param name="networkCredential"><inheritdoc /></param>
        /// <param name="messageCallback"><inheritdoc /></param>
        /// <returns><inheritdoc /></returns>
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
            return "WMI Search Product: \"" + ProductToFind + "\"";
        }
    }
}
