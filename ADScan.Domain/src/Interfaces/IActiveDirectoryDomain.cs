/*
 * Declares an internal domain contract that exposes the NetBIOS name, DNS root and naming-context
 * name as strings.
 */
namespace ADScan.Domain.Interfaces
{
    internal interface IActiveDirectoryDomain : IActiveDirectoryObject
    {
        string NetBiosName { get; set; }
        string DnsRoot { get; set; }
        string NCName { get; set; }
    }
}
