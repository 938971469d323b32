/*
 * Matches a target machine against the machines reported by the Nebula service and copies the
 * matching record's details onto the target. The list loads in the background each time the
 * connection raises AuthenticatedSuccessfully, or when RefreshDataFromNebula is called, and each
 * load replaces the whole list. Until the first load finishes, Probe changes nothing. A match
 * marks the agent as deployed only if the record was seen within StaleIntervalInMinutes.
 */
using System;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using DrameRex.Domain;
using Common.Logging;
using NebulaCommunication.Contract.User;

namespace DrameRex.Business.Probing
{
    public class NebulaDataProbe : IActiveProbingTechnique
    {
        private static readonly ILog Logger = LogManager.GetLogger("NebulaDataProbe");

        public int StaleIntervalInMinutes { get; set; } = 15;

        private readonly INebulaCommunication nebulaCommunication;
        /// <summary>
        /// Used only to start refresh tasks; Probe receives its own token parameter, which hides
        /// this field.
        /// </summary>
        private readonly CancellationToken cancelToken;

        private IEnumerable<MachineNetworkInfo> allNebulaMachines;

        public NebulaDataProbe(INebulaCommunication nebulaCommunication, CancellationToken cancelToken)
        {
            this.cancelToken = cancelToken;
            this.nebulaCommunication = nebulaCommunication;
            this.nebulaCommunication.AuthenticatedSuccessfully += NebulaCommunication_AuthenticatedSuccessfully;
        }

        /// <summary>
        /// The returned task is not awaited, so a failed refresh goes unobserved and the previous
        /// list stays in place.
        /// </summary>
        private void NebulaCommunication_AuthenticatedSuccessfully(object sender, EventArgs e)
        {
            RefreshDataFromNebula();
        }

        public Task RefreshDataFromNebula()
        {
            return Task.Run(async () =>
            {
                // The token only keeps the task from starting if it is already cancelled; the
                // awaited call is not given it.
                allNebulaMachines = await nebulaCommunication.GetAllMachines();
            }, cancelToken);
        }

        public Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            if (allNebulaMachines != null)
            {
                MachineNetworkInfo nebulaMachine = null;
                // Short form of the target's host name, so "pc01.corp.local" becomes "pc01"; it
                // stays null when HostName is null.
                string hostname = machine.HostName?.Split(new char[] { '.' })[0];
                foreach (MachineNetworkInfo m in allNebulaMachines)
                {
                    if (cancelToken.IsCancellationRequested) { break; }

                    // Each record is checked against these rules in order: exact host name (a
                    // record named localhost never matches here), then FQDN equal to the target's
                    // FQDN or host name, then FQDN equal to the short name, then shared IP
                    // addresses. The first record that meets any rule wins.
                    if (!string.IsNullOrEmpty(m.HostName) &&
                        !m.HostName.Equals("localhost", StringComparison.InvariantCultureIgnoreCase) &&
                        m.HostName.Equals(machine.HostName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        nebulaMachine = m;
                        break;
                    }
                    if (!string.IsNullOrEmpty(m.FQDN))
                    {
                        if (m.FQDN.Equals(machine.FQDN, StringComparison.InvariantCultureIgnoreCase) ||
                            m.FQDN.Equals(machine.HostName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            nebulaMachine = m;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(m.FQDN) && m.FQDN.Equals(hostname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        nebulaMachine = m;
                        break;
                    }
                    // IP matching is used only when the target has no host name. The target's
                    // loopback addresses are ignored so they cannot match every record, and
                    // addresses are compared as strings.
                    if (m.Nics != null && m.Nics.Any() && machine.IPAddresses.Any() && string.IsNullOrEmpty(machine.HostName))
                    {
                        if (m.Nics.Any(n => n.Ips != null && machine.IPAddresses.Any(ip => ip.ToString() != IPAddress.Loopback.ToString() && ip.ToString() != IPAddress.IPv6Loopback.ToString() && n.Ips.Any(nip => ip.ToString() == nip))))
                        {
                            nebulaMachine = m;
                            break;
                        }
                    }
                }
                if (nebulaMachine != null && !cancelToken.IsCancellationRequested)
                {
                    // With the default of 15 minutes and the time now 12:00 UTC, a record last
                    // seen at 11:50 sets the flag to true, while one last seen at 11:40 leaves it
                    // unchanged. The flag is never set to false here.
                    if (nebulaMachine.LastSeenUTC > DateTime.UtcNow.AddMinutes(-1 * StaleIntervalInMinutes))
                    {
                        machine.IsEndpointAgentDeployed = true;
                    }
                    // These fields are overwritten from the record even where the record's value
                    // is null or empty.
                    machine.Domain = nebulaMachine.DomainName;
                    machine.FQDN = nebulaMachine.FQDN;
                    machine.HostName = nebulaMachine.HostName;
                    machine.OS = nebulaMachine.OsReleaseName;
                    machine.LastSeenByNebula = nebulaMachine.LastSeenUTC;
                    machine.IsSyslogProxy = nebulaMachine.SyslogProxyEndpoint;
                    if (nebulaMachine.Nics != null && nebulaMachine.Nics.Any())
                    {
                        foreach (string nicIP in nebulaMachine.Nics.Where(n => n.Ips != null).SelectMany(n => n.Ips))
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                break;
                            }
                            // NIC addresses already on the machine are skipped, and any that fail
                            // to parse are dropped.
                            if (!machine.IPAddresses.Any(ip => ip.ToString() == nicIP))
                            {
                                IPAddress ip = null;
                                if (IPAddress.TryParse(nicIP, out ip))
                                {
                                    machine.IPAddresses.Add(ip);
                                }
                            }
                        }
                    }
                }
            }
            // Always true, whether or not the list was loaded or a record matched.
            return Task.FromResult(true);
        }

    }
}
