/*
 * Adds the userAccountControl value, held as a string, to the common object contract.
 */
namespace ADScan.Domain.Interfaces
{
    public interface IActiveDirectoryAccount : IActiveDirectoryObject
    {
        string UserAccountControl { get; set; }
    }
}
