/*
 * Fills in a machine's missing host name or IP addresses with a DNS lookup in the other direction.
 * A reverse lookup runs when only IPs are known, and a forward lookup when only a host name is
 * known. If both or neither are known, the probe does nothing and returns false. Each lookup
 * starts asynchronously but is waited on synchronously with the cancellation token.
 */
using DrameRex.Domain;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Common.Logging;
using System.Collections.Generic;

namespace DrameRex.Business.Probing
{
    public class DnsProbingTechnique : IActiveProbingTechnique
    {
        private static readonly ILog Logger = LogManager.GetLogger("DnsProbingTechnique");

        private async Task<IEnumerable<IPAddress>> ResolveHostToIPAddresses(string hostname)
        {
            return await Dns.GetHostAddressesAsync(hostname);
        }

        private async Task<IPHostEntry> ResolveIPToHostName(IPAddress ipAddress)
        {
            return await Dns.GetHostEntryAsync(ipAddress);
        }

        public Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            // IPs are tried in order, and the first one that resolves sets HostName and ends the
            // probe with true.
            if (string.IsNullOrEmpty(machine.HostName) &&
                machine.IPAddresses.Any())
            {
                foreach (IPAddress ipAddress in machine.IPAddresses)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    Task<IPHostEntry> hostEntryTask = ResolveIPToHostName(ipAddress);

                    try
                    {
                        // Wait throws on a failed lookup or on cancellation, and either way this
                        // address is skipped; after a cancellation, the check at the top of the
                        // loop then ends it. The DNS lookup itself is not cancelled.
                        hostEntryTask.Wait(cancelToken);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        var hostEntry = hostEntryTask.Result;
                        if (hostEntry != null)
                        {
                            machine.HostName = hostEntry.HostName;
                            return Task.FromResult(true);
                        }
                    }
                }
            }
            else if (!machine.IPAddresses.Any() && !string.IsNullOrEmpty(machine.HostName))
            {
                Task<IEnumerable<IPAddress>> addressesTask = ResolveHostToIPAddresses(machine.HostName);

                try
                {
                    // A failed or cancelled forward lookup returns false without changing the
                    // machine.
                    addressesTask.Wait(cancelToken);
                }
                catch (Exception)
                {
                    return Task.FromResult(false);
                }

                if (!cancelToken.IsCancellationRequested)
                {
                    var addresses = addressesTask.Result;
                    // Any resolved address counts as proof that the machine is online; the
                    // addresses are appended to the machine's list.
                    if (addresses.Any())
                    {
                        machine.KnownToBeOnline = true;
                    }
                    foreach (IPAddress ip in addresses)
                    {
                        machine.IPAddresses.Add(ip);
                    }
                }

                // True whenever the wait finished, even if a cancellation arriving afterwards
                // stopped the addresses from being recorded.
                return Task.FromResult(true);

            }
            return Task.FromResult(false);
        }
    }
}
