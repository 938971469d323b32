/*
 * Declares a container contract whose Children list can be set, because the loader never fills it.
 */
using System.Collections.Generic;

namespace ADScan.Domain.Interfaces
{
    public interface IActiveDirectoryContainer : IActiveDirectoryObject
    {
        IList<IActiveDirectoryContainer> Children { get; set; }
    }
}
