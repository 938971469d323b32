/*
 * Models container, organizational unit and builtinDomain entries for searching. It adds no
 * attributes of its own, so only the base attributes are loaded. Children is never filled from the
 * search result and stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

using ADScan.Domain.Interfaces;

using Common.Logging;

namespace ADScan.Domain
{
    [Serializable]
    public class ActiveDirectoryContainer : ActiveDirectoryObject, IActiveDirectoryContainer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryContainer).Name);

        public override string LdapQuery => "(&(|(objectClass=container)(objectClass=organizationalUnit)(objectClass=builtinDomain))(!showInAdvancedViewOnly=TRUE))";

        public ActiveDirectoryContainer() { }

        public ActiveDirectoryContainer(SearchResultEntry searchResult)
            : base(searchResult)
        {            
        }

        #region IActiveDirectoryContainer Members

        public IList<IActiveDirectoryContainer> Children { get; set; }

        #endregion
    }
}
