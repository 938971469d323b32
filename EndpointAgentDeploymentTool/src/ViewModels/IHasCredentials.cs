/*
 * Contract exposing a settable plain username and SecureString password.
 */
using System.Security;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public interface IHasCredentials
    {
        string Username { get; set; }
        SecureString Password { get; set; }
    }
}
