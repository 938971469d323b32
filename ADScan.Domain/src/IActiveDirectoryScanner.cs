/*
 * Declares a paged search across the forest for any IActiveDirectoryObject type that has a
 * parameterless constructor. One form blocks and returns the list, and the other runs as a task
 * that passes lists to a callback; credentials are optional.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using ADScan.Domain.Interfaces;

using Common.Logging;
using System.Net;
using System.Threading;

namespace ADScan.Domain
{
    public interface IActiveDirectoryScanner
    {
        Task BeginGetObjectsInForestAsync<T>(CancellationToken token, System.Action<IList<T>> callback, int pageSize, NetworkCredential credentials = null)
            where T : IActiveDirectoryObject, new();

        IList<T> GetObjectsInForest<T>(int pageSize, NetworkCredential credentials = null)
            where T : IActiveDirectoryObject, new();
    }
}
