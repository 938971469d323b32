using System.Collections.Generic;
using System.Net;

namespace DrameRex.Domain
{
    /// <summary>
    /// Expands address ranges.
    /// </summary>
    public interface IIPRangeService
    {
        /// <summary>Addresses from start to end.</summary>
        IEnumerable<IPAddress> GetRange(string stringIpStart, string strIpEnd);

        /// <summary>Addresses of a network given as address/CIDR or address/mask.</summary>
        IEnumerable<IPAddress> GetRange(string ipAddressWithMask);
    }
}
