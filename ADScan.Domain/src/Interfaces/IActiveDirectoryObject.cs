/*
 * Declares the common contract for every LDAP entry model: identity fields, the search filter for
 * that type, and the attribute names a loader requests and maps onto properties.
 */
using System;
using System.Collections.Generic;

namespace ADScan.Domain.Interfaces
{
    public interface IActiveDirectoryObject
    {
        string DistinguishedName { get; set; }
        string Name { get; set; }
        Guid? ObjectGuid { get; set; }
        string ObjectClass { get; set; }
        string ObjectSid { get; set; }

        string LdapQuery { get; }

        List<string> GetExptectedAttributes();
    }
}
