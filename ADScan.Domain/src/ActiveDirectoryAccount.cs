/*
 * Models an LDAP account entry by adding userAccountControl to the base attribute set, so the base
 * loader fills UserAccountControl from a search result. Its filter matches any entry that has an
 * objectCategory and is not marked showInAdvancedViewOnly.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using ADScan.Domain.Interfaces;

using Common.Logging;

namespace ADScan.Domain
{
    [Serializable]
    public class ActiveDirectoryAccount : ActiveDirectoryObject, IActiveDirectoryAccount
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryAccount).Name);

        private static readonly string[] expectedAttributes = { "userAccountControl" };

        public string UserAccountControl { get; set; }

        public override string LdapQuery => "(&(objectCategory=*)(!showInAdvancedViewOnly=TRUE))";

        public ActiveDirectoryAccount()
        {
        }

        public ActiveDirectoryAccount(SearchResultEntry searchResult)
            : base(searchResult)
        {
        }

        /// <summary>
        /// The base constructor calls this through a virtual call, so a subclass override still
        /// runs there, and its static arrays are already initialized.
        /// </summary>
        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }
    }
}
