/*
 * Declares a group contract that exposes the member values only as a read-only collection.
 */
using System.Collections.Generic;

namespace ADScan.Domain.Interfaces
{
    public interface IActiveDirectoryGroup : IActiveDirectoryObject
    {
        IReadOnlyCollection<string> Members { get; } 
    }
}
