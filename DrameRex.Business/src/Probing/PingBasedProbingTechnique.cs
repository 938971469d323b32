/*
 * Checks whether a target machine answers ICMP echo requests and records the result on the machine
 * object. Probe pings the host name once when one is set, or else tries each known IP address in
 * turn with a few short retries. A host-name reply whose address is new is added to the machine's
 * address list. Either path sets KnownToBeOnline to true on success and returns true. Cancellation
 * is checked only between pings, so a ping already sent still runs to its timeout.
 */
using Common.Logging;
using DrameRex.Domain;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Business.Probing
{
    /// <summary>
    /// Send pings to find out whether a machine is online
    /// </summary>
    public class PingBasedProbingTechnique:IActiveProbingTechnique
    {
        private static ILog Logger = LogManager.GetLogger(nameof(PingBasedProbingTechnique));

        /// <summary>
        /// Reuses one Ping sender for up to attempts tries of timeout milliseconds each and returns
        /// true on the first Success reply. A thrown exception is logged and counts as a failed
        /// try, so with the defaults an address that never answers costs about three 200 ms waits
        /// before false is returned.
        /// </summary>
        async Task<bool> Ping(IPAddress ipAddress, System.Threading.CancellationToken cancelToken, int attempts = 3, int timeout=200)
        {
            var pingSender = new Ping();
            for (var i = 0; i < attempts; i++)
            {
                if(cancelToken.IsCancellationRequested)
                {
                    return false;
                }
                try
                {
                    var reply = await pingSender.SendPingAsync(ipAddress,timeout);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        Logger.Info($"SUCCESS, found a machine that's alive, zombie attack!: {ipAddress}");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Error in sending a ping to a ip: {ipAddress}. Error: {e}");
                }
            }

            return false;
        }

        private async Task<bool> GetIsMachineOnline(string hostInfo)
        {
            PingReply reply = await PingByHost(hostInfo) ;
            return  reply != null && reply.Status == IPStatus.Success;

        }

        /// <summary>
        /// Sends a single 500 ms ping to a host name or address string. It returns null instead of
        /// throwing, so callers must check for null as well as for the reply status.
        /// </summary>
        private async Task<PingReply> PingByHost(string hostNameorIPAddress)
        {
            var pingSender = new Ping();
            var options = new PingOptions(64, true);
            try
            {
                return await pingSender.SendPingAsync(hostNameorIPAddress, 500);
            }
            catch (Exception e)
            {
                Logger.Error($"Error in sending a ping to a host: {hostNameorIPAddress}. Error: {e}");
                return null;
            }
        }
        /// <summary>
        /// A non-empty host name takes precedence: if that ping fails, the IP addresses are not
        /// tried. The address list is pinged only when there is no host name, and any other outcome
        /// returns false without touching KnownToBeOnline.
        /// </summary>
        public async Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            if(!String.IsNullOrEmpty(machine.HostName))
            {
                PingReply reply = await PingByHost(machine.HostName);

                if (reply != null && reply.Status == IPStatus.Success)
                {
                    //If the reply is successful then assign the IP address of the reply
                    //Because the machine is probably running in a container or the IP address is different 
                    //from what the task has claimed
                    if (!machine.IPAddresses.Contains(reply.Address))
                    {
                        machine.IPAddresses.Add(reply.Address);
                    }
                    machine.KnownToBeOnline = true;
                    return true;
                }
            }
            else if(machine.IPAddresses.Any())
            {
                // Addresses are tried in list order, and the loop stops at the first one that
                // answers.
                foreach(var address in machine.IPAddresses)
                {
                    if(cancelToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    if(await Ping(address, cancelToken))
                    {
                        machine.KnownToBeOnline = true;
                        return true;
                    }
                }
            }

            return false;
        } 
    }
}
