/*
 * Expands IP ranges into address lists, either from a network in address/mask notation or from a
 * start and end address. Failures are logged through a late-bound logger and then rethrown to the
 * caller.
 */
using Common.Logging;
using DrameRex.Domain;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;

namespace DrameRex.Business
{
    public sealed class IPRangeService : IIPRangeService
    {
        private static ILog Logger = LogManager.GetLogger(nameof(IPRangeService));

        private readonly dynamic logger;

        /// <summary>
        /// The logger is called through dynamic dispatch, so a supplied object must have a LogError
        /// method taking a message and an exception, or the call fails at run time. A null logger
        /// is replaced by an ExpandoObject whose LogError and LogMessage delegates write to the
        /// console.
        /// </summary>
        public IPRangeService(dynamic logger)
        {
            this.logger = logger;

            if (logger == null)
            {
                this.logger = new ExpandoObject();
                this.logger.LogError = new Action<string, Exception>((message, capturedException) =>
                {
                    Console.WriteLine($"Error occurred in {nameof(IPRangeService)}: {message}, Error: {capturedException}");
                });
                this.logger.LogMessage = new Action<string>((message) =>
                {
                    Console.WriteLine(message);
                });
            }
        }

        public IPRangeService() : this(null) { }

        public ParallelQuery<IPAddress> GetRangeAsParalledQuery(string ipAddressWithMask)
        {
            // Null or empty input throws before the try block, so it is never logged.
            if (String.IsNullOrEmpty(ipAddressWithMask)) throw new ArgumentNullException(nameof(ipAddressWithMask));
            try
            {
                using (var ipRange = IPNetwork.ListIPAddress(IPNetwork.Parse(ipAddressWithMask)))
                {
                    return ipRange.AsParallel();
                }
            }
            catch (Exception e)
            {
                this.logger.LogError("Error in calculating IP Range.", e);
                throw;
            }
        }

        public IEnumerable<IPAddress> GetRange(string stringIpStart, string strIpEnd)
        {
            if (String.IsNullOrEmpty(stringIpStart)) throw new ArgumentNullException(nameof(stringIpStart));
            if (String.IsNullOrEmpty(strIpEnd)) throw new ArgumentNullException(nameof(strIpEnd));

            IPAddress ipStart = null;
            IPAddress ipEnd = null;

            try
            {
                if (!IPAddress.TryParse(stringIpStart, out ipStart) || !IPAddress.TryParse(strIpEnd, out ipEnd))
                {
                    throw new ApplicationException("Invalid format of ip addresses.");
                }

                // Identical start and end addresses yield a one-element list without enumerating
                // any network.
                if (ipStart.Equals(ipEnd) && IPNetwork.ToIPAddress(ipStart.ConvertIPAddressToUint(), ipStart.AddressFamily) != null)
                {
                    return new List<IPAddress> { ipStart };
                }

                IPNetwork ipNWtemp, ipNWtemp1 = null;
                if (IPNetwork.TryParse(stringIpStart, out ipNWtemp) && IPNetwork.TryParse(strIpEnd, out ipNWtemp1))
                {
                    List<IPAddress> lst = new List<IPAddress>();
                    IPNetwork ipMegaRange = IPNetwork.WideSubnet(stringIpStart, strIpEnd);
                    IPNetwork ipStart_ = IPNetwork.Parse(stringIpStart, 32);
                    IPNetwork ipEnd_ = IPNetwork.Parse(strIpEnd, 32);

                    foreach (IPAddress ip in IPNetwork.ListIPAddress(ipMegaRange))
                    {
                        var candidate = IPNetwork.Parse(ip.ToString(), 32);
                        if (candidate.CompareTo(ipStart_) >= 0 && candidate.CompareTo(ipEnd_) <= 0)
                            lst.Add(ip);
                    }

                    return lst;
                }

            }
            catch (Exception ex)
            {
                this.logger.LogError("Error occured in GetRange and searching by IP Start, IP End", ex);

                throw;
            }

            // Reached when either endpoint fails IPNetwork.TryParse, so callers receive null
            // rather than an empty list.
            return null;
        }

        public IEnumerable<IPAddress> GetRange(string ipAddressWithMask)
        {
            return GetRangeAsParalledQuery(ipAddressWithMask);
        }
    }
}
