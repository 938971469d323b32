using System;

namespace ADScan.Domain.Interfaces
{
    /// <summary>
    /// Declares an internal user contract that adds the user principal name and the primary group
    /// ID, both held as strings.
    /// </summary>
    internal interface IActiveDirectoryUser : IActiveDirectoryAccount, IActiveDirectoryObject
    {
        string UserPrincipalName { get; set; }
        string PrimaryGroupID { get; set; }
    }
}
