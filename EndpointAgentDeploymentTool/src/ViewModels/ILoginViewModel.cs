/*
 * Declares the login view model contract, which covers account and sign-in state, proxy
 * configuration and the login, forgot-password and proxy dialog commands. It extends
 * INotifyPropertyChanged, so implementers can raise change notifications for these settable
 * properties.
 */
using System.ComponentModel;
using System.Security;
using System.Threading.Tasks;
using System.Net;

using EndpointAgentDeploymentTool.UIHelpers;
using DrameRex.Domain;
using DrameRex.Domain.Enums;


namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// This interface allows unit testing of the LoginViewModel by mocking out certain
    /// logic but allowing us to retain some logic. 
    /// </summary>
    public interface ILoginViewModel : INotifyPropertyChanged
    {
        NebulaInformation GetNebulaCredentials();
        /// <summary>
        /// The proxy appears both as a WebProxy object and as separate URL, port, user and password
        /// members; this interface does not link them.
        /// </summary>
        WebProxy ProxySettings { get; set; }
        string ProxyUrl { get; set; }
        string ProxyPort { get; set; }
        bool ProxyBypassOnLocal { get; set; }
        SecureString ProxyPassword { get; set; }
        string ProxyUser { get; set; }
        bool UseProxy { get; set; }
        bool DoSetProxy { get; set; }
        bool IsAuthenticated { get; set; }
        bool IsOneViewAuthenticated { get; set; }
        bool IsOneViewSignIn { get; set;  }
        string AccountToken { get; set; }
        string AccountId { get; set; }
        string NebulaUri { get; set; }
        string User { get; set; }
        SecureString Password { get; set; }
        /// <summary>
        /// Read-only, unlike the other proxy members, so only the implementation decides its value.
        /// </summary>
        bool ClearProxyPassword { get; }
        string DisplayName { get; set; }
        UserRoles Role { get; set; }
        /// <summary>
        /// Login and forgot-password are asynchronous, while the proxy commands below are
        /// synchronous.
        /// </summary>
        Task ExecuteLoginCommand();
        Task ExecuteForgotPasswordCommand();
        void ExecuteProxyCancelCommand();
        void ExecuteProxyOKCommand();
        void ApplyProxySettings();
        IApplicationHost ApplicationHost { get; set; }
        /// <summary>
        /// Authentication and proxy errors are separate strings, so each can be set independently.
        /// </summary>
        string AuthError { get; set; }
        string ProxyError { get; set; }
    }
}
