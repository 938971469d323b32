/*
 * Declares the computer contract: operating system, logon, critical-object and host name fields
 * loaded from LDAP, plus a read-only LikelyIPAddress that the implementation resolves through DNS
 * instead of reading from the directory.
 */
using System;
using System.Net;

namespace ADScan.Domain.Interfaces
{
    public interface IActiveDirectoryComputer : IActiveDirectoryAccount, IActiveDirectoryObject
    {
        string DnsHostName { get; set; }
        string OperatingSystem { get; set; }
        string OperatingSystemServicePack { get; set; }
        string OperatingSystemVersion { get; set; }
        DateTime? LastLogon { get; set; }

        bool? IsCriticalSystemObject { get; set; }
        string UserPrincipalName { get; set; }

        IPAddress LikelyIPAddress { get; }
    }
}
