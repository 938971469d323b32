/*
 * Models a user account by adding userPrincipalName and primaryGroupID to the account attributes,
 * so the base loader fills UserPrincipalName and PrimaryGroupID as strings. Its filter selects
 * user objects of a single sAMAccountType that are not marked showInAdvancedViewOnly.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using ADScan.Domain.Interfaces;

namespace ADScan.Domain
{
    public class ActiveDirectoryUser : ActiveDirectoryAccount, IActiveDirectoryUser
    {
        private static readonly string[] expectedAttributes = { "userPrincipalName", "primaryGroupID" };

        public ActiveDirectoryUser()
        {
        }

        public ActiveDirectoryUser(SearchResultEntry searchResult) : base(searchResult)
        {
        }

        #region IActiveDirectoryUser Members

        public string PrimaryGroupID { get; set; }

        public string UserPrincipalName { get; set; }

        /// <summary>
        /// The resulting order is the base object attributes, then userAccountControl, then these
        /// two.
        /// </summary>
        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }

        #endregion

        public override string LdapQuery { get { return "(&(objectClass=user)(sAMAccountType=805306368)(!showInAdvancedViewOnly=TRUE))"; } }
    }
}
