/*
 * Backs a credentials dialog: holds the typed user name, secure password and proxy option flags,
 * and exposes them as a NetworkCredential through IHasCredentials.
 */
using EndpointAgentDeploymentTool.Services;
using System.Net;
using System.Security;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class NetworkCredViewModel : DialogViewModelBase, IHasCredentials
    {
        public string Title { get; set; } = TranslationService.GetValue("NetworkCredentials");
        public string Username { get; set; }
        public SecureString Password { get; set; }
        public bool EnableUseProxy { get; set; }
        public bool ShowUseProxy { get; set; }
        public bool UseProxy { get; set; }

        public NetworkCredential Credentials
        {
            get
            {
                // A blank user name yields null.
                if (string.IsNullOrWhiteSpace(Username))
                    return null;

                return new NetworkCredential(Username, Password);
            }
        }
    }
}
