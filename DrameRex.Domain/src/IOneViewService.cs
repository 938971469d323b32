using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using DrameRex.Domain.DataContract;
using DrameRex.Domain.Enums;

namespace DrameRex.Domain
{
    /// <summary>
    /// Client of the OneView API: sign-in, customer sites and a console token for a site.
    /// </summary>
    public interface IOneViewService
    {
        /// <summary>OneView API address.</summary>
        string BaseUri { get; set; }

        /// <summary>Proxy for the OneView calls.</summary>
        WebProxy ProxySettings { get; set; }

        /// <summary>Customers read by DownloadCustomersData.</summary>
        List<OneViewCustomer> Customers { get; set; }

        /// <summary>Console sign-in got by GetNebulaUserToken.</summary>
        OneViewNebulaLogin NebulaLoginInfo { get; set; }

        /// <summary>Signs in to OneView.</summary>
        Task<OneViewLoginStatus> GenerateToken(string userName, SecureString password, string twoFACode);

        /// <summary>Reads the customers.</summary>
        Task<bool> DownloadCustomersData();

        /// <summary>Gets console tokens for a customer's site.</summary>
        Task<bool> GetNebulaUserToken(string customerId);

        /// <summary>Name of the signed-in user.</summary>
        string GetLoggedInUser();
    }
}
