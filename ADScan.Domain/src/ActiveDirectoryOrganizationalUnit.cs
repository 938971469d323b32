/*
 * Models an organizational unit found by objectCategory and adds the ou attribute. After the base
 * loader runs, the constructor overwrites Name with all ou values joined by commas, so the values
 * Sales and East give "Sales,East".
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace ADScan.Domain
{
    public class ActiveDirectoryOrganizationalUnit : ActiveDirectoryObject
    {
        private static readonly string[] expectedAttributes = { "distinguishedName", "ou" };

        public ActiveDirectoryOrganizationalUnit()
        {
        }

        public ActiveDirectoryOrganizationalUnit(SearchResultEntry searchResult) : base(searchResult)
        {
            // Requires a non-null entry that has an ou attribute, because the attribute is read
            // directly without the null checks the base loader makes.
            Name = String.Join(",", searchResult.Attributes["ou"].GetValues(typeof(string)));
        }

        public override List<string> GetExptectedAttributes()
        {
            var baseList = base.GetExptectedAttributes();
            baseList.AddRange(expectedAttributes);
            return baseList;
        }

        public override string LdapQuery { get { return "(objectCategory=organizationalUnit)"; } }
    }
}
