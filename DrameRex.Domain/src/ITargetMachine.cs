using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using DrameRex.Domain.Enums;

namespace DrameRex.Domain
{
    /// <summary>
    /// A machine found by discovery, with what probing learnt of it and what deployment needs.
    /// </summary>
    public interface ITargetMachine : INotifyPropertyChanged
    {
        /// <summary>Host name.</summary>
        string HostName { get; set; }

        /// <summary>Address as text; without one set, the first of IPAddresses.</summary>
        string IPAddress { get; set; }

        /// <summary>Known addresses; never null.</summary>
        IList<IPAddress> IPAddresses { get; }

        /// <summary>Fully qualified domain name.</summary>
        string FQDN { get; set; }

        /// <summary>Domain name.</summary>
        string Domain { get; set; }

        /// <summary>Operating system name.</summary>
        string OS { get; set; }

        /// <summary>MAC address.</summary>
        string MacAddress { get; set; }

        /// <summary>Directory object GUID; null when not from the directory.</summary>
        Guid? ObjectGuid { get; set; }

        /// <summary>Names of the organizational units the machine sits in; never null.</summary>
        IList<string> OrganizationalUnits { get; set; }

        /// <summary>True online, false offline, null not known.</summary>
        bool? KnownToBeOnline { get; set; }

        /// <summary>True while probes run on it.</summary>
        bool IsProbing { get; set; }

        /// <summary>True when the agent is there, null not known.</summary>
        bool? IsEndpointAgentDeployed { get; set; }

        /// <summary>True when the console names it a syslog proxy.</summary>
        bool IsSyslogProxy { get; set; }

        /// <summary>When the console last saw its agent.</summary>
        DateTime? LastSeenByNebula { get; set; }

        /// <summary>True when it is joined to a domain.</summary>
        bool IsJoinedToDomain { get; set; }

        /// <summary>Console group name.</summary>
        string GroupName { get; set; }

        /// <summary>Console group id the agent is installed into.</summary>
        string GroupID { get; set; }

        /// <summary>Administrator credentials on the machine.</summary>
        NetworkCredential RemoteAdminCredentials { get; set; }

        /// <summary>Console address the agent reports to.</summary>
        string NebulaUri { get; set; }

        /// <summary>Account token the agent registers with.</summary>
        string AccountToken { get; set; }

        /// <summary>Update channel of the agent.</summary>
        string SiriusChannel { get; set; }

        /// <summary>Proxy server the agent uses.</summary>
        string NebulaProxyServer { get; set; }

        /// <summary>Proxy port the agent uses.</summary>
        string NebulaProxyPort { get; set; }

        /// <summary>Proxy user the agent uses.</summary>
        string NebulaProxyUser { get; set; }

        /// <summary>Encrypted proxy password the agent uses.</summary>
        string NebulaProxyPassword { get; set; }

        /// <summary>"True" when the proxy is bypassed for local addresses.</summary>
        string NebulaProxyBypassOnLocal { get; set; }

        /// <summary>Result of the last install action.</summary>
        InstallActionResult InstallActionResult { get; set; }
    }
}
