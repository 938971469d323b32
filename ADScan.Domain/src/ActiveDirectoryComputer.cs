/*
 * Models a computer account by adding operating system, logon, critical-object, principal name and
 * DNS host name attributes to the account set; the base loader fills the matching properties,
 * converting lastlogon to a DateTime and iscriticalsystemobject to a bool. IP addresses are not
 * read from LDAP but come from a DNS lookup of Name. IPAddresses caches the first lookup, while
 * LikelyIPAddress looks up again on every read. Lookup failures are logged and produce an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using ADScan.Domain.Interfaces;
using Common.Logging;

namespace ADScan.Domain
{
    [Serializable]
    public class ActiveDirectoryComputer : ActiveDirectoryAccount, IActiveDirectoryComputer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryComputer).Name);

        private IList<IPAddress> _sourceMachineIPAddresses;

        private static readonly string[] expectedAttributes = { "operatingSystem", "operatingSystemservicePack", "operatingSystemVersion", "lastlogon", "iscriticalsystemobject", "userPrincipalName", "dnsHostName" };

        public ActiveDirectoryComputer()
        {
        }

        public ActiveDirectoryComputer(SearchResultEntry searchResult)
            : base(searchResult)
        {
        }

        #region IActiveDirectoryComputer Members

        public string DnsHostName { get; set; }

        public override string LdapQuery => "(&(objectClass=computer)(sAMAccountType=805306369)(!showInAdvancedViewOnly=TRUE))";

        public string OperatingSystem { get; set; }

        public string OperatingSystemServicePack { get; set; }

        public string OperatingSystemVersion { get; set; }

        public DateTime? LastLogon { get; set; }

        /// <summary>
        /// Runs a new DNS lookup on every read, using Name and not DnsHostName.
        /// </summary>
        private IList<IPAddress> ResolvedIPAddresses => GetIPAddresses(Name);

        public string UserPrincipalName { get; set; }

        public IEnumerable<IPAddress> IPAddresses
        {
            get
            {
                // The first read resolves and keeps the result. An empty list from a failed lookup
                // is not null, so it is kept as well and the lookup is not retried.
                if (_sourceMachineIPAddresses == null)
                    _sourceMachineIPAddresses = ResolvedIPAddresses;
                return _sourceMachineIPAddresses;
            }
            // Copies the given sequence into a list, and ToList throws when the value is null.
            set => _sourceMachineIPAddresses = value.ToList();
        }

        public bool? IsCriticalSystemObject { get; set; }

        public IPAddress LikelyIPAddress
        {
            get
            {                
                // Ignores any cached or assigned IPAddresses and resolves again, then returns the
                // last address DNS reported, or null when there is none.
                var addresses = ResolvedIPAddresses;
                if (addresses.Any()) return addresses[addresses.Count - 1];
                return null;
            }
        }

        /// <summary>
        /// Any exception from Dns.GetHostAddresses, including one for a null or unknown name, is
        /// logged and swallowed, so the caller gets an empty list.
        /// </summary>
        protected static IList<IPAddress> GetIPAddresses(string hostName)
        {
            var addresses = new List<IPAddress>();
            try
            {
                addresses = Dns.GetHostAddresses(hostName).ToList();
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("An error occured while getting IP Addresses for \"{0}\" - {1}", hostName, e));
            }
            return addresses;
        }

        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }

        #endregion
    }
}
