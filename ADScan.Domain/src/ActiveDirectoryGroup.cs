/*
 * Models a group, reading every value of its member attribute as a string. The base constructor
 * loads the scalar attributes, and SetMembers then runs for the member list. Members always
 * returns a read-only collection, which is empty when the attribute was absent or never loaded.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using ADScan.Domain.Interfaces;

using Common.Logging;

namespace ADScan.Domain
{
    [Serializable]
    public class ActiveDirectoryGroup : ActiveDirectoryObject, IActiveDirectoryGroup
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryGroup).Name);

        /// <summary>
        /// No property is named member, since Members does not match it, so the base loader skips
        /// this attribute and SetMembers reads it.
        /// </summary>
        private static string[] expectedAttributes = { "member" };
        private List<string> _members;

        public override string LdapQuery => "(&(objectClass=group)(!showInAdvancedViewOnly=TRUE))";

        public ActiveDirectoryGroup()
        {
        }

        public ActiveDirectoryGroup(SearchResultEntry searchResult)
            : base(searchResult)
        {
            SetMembers(searchResult);
        }

        /// <summary>
        /// Clears _members first, so an entry with no member values leaves the group empty.
        /// GetValues reads every value, while the base loader keeps only the first.
        /// </summary>
        private void SetMembers(SearchResultEntry searchResult)
        {
            if (searchResult == null) return;
            _members = null;
            var attribute = GetValueFromAttribute(searchResult, "member");
            if (attribute != null)
                _members = new List<string>(attribute.GetValues(typeof(string)).Cast<string>());
        }

        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }

        #region IActiveDirectoryGroup Members

        public IReadOnlyCollection<string> Members
        {
            get
            {
                // Each call returns a new read-only wrapper over the list, so callers cannot
                // change the members through it.
                if (_members != null)
                    return _members.AsReadOnly();
                return new List<string>().AsReadOnly();
            }
        }

        #endregion
    }
}
