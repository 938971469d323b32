/*
 * Models a domain or trusted-domain entry, adding nETBIOSName, dnsRoot and nCName to the base
 * attributes. Because names are matched ignoring case, the base loader fills NetBiosName, DnsRoot
 * and NCName. The filter matches trustedDomain objects or any entry that has a NETBIOSName.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

using ADScan.Domain.Interfaces;

using Common.Logging;

namespace ADScan.Domain
{
    [Serializable]
    public class ActiveDirectoryDomain : ActiveDirectoryObject, IActiveDirectoryDomain
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryDomain).Name);

        private static readonly string[] expectedAttributes = { "nETBIOSName", "dnsRoot", "nCName" };

        public ActiveDirectoryDomain() { }

        /// <summary>
        /// Calls SetFromSearchResult directly after the parameterless base constructor has run,
        /// which gives the same result as chaining to the base; a null entry leaves every property
        /// unset.
        /// </summary>
        public ActiveDirectoryDomain(SearchResultEntry searchResult)
        {
            SetFromSearchResult(searchResult);
        }

        public string NetBiosName { get; set; }

        public string DnsRoot { get; set; }

        public string NCName { get; set; }

        public override string LdapQuery => "(|(objectClass=trustedDomain)(NETBIOSName=*))";

        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }
    }
}
