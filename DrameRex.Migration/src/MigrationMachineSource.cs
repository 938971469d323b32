using DrameRex.Domain;
using DrameRex.Migration.Dto;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Migration
{
    /// <summary>
    /// Feeds the chosen old-console endpoints to discovery as target machines, one callback per
    /// client, on a thread-pool thread, so machineFound must cope with being called off the UI
    /// thread.
    /// </summary>
    public class MigrationMachineSource : ISource
    {

        public int? DataCeiling { get; set; }
        public int? ChunkSize { get; set; }

        private readonly IEnumerable<TBL_Client> clients;

        private readonly CancellationToken cancelToken;

        public System.Net.NetworkCredential CredentialsToUse { get; set; }

        public MigrationMachineSource(IEnumerable<TBL_Client> clients, CancellationToken cancelToken)
        {
            this.clients = clients;
            this.cancelToken = cancelToken;
        }

        public Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            return Task.Run(() =>
            {
                foreach (var client in clients)
                {
                    // Cancellation is checked before each client, so a stop ends the run quietly
                    // and the task completes instead of faulting.
                    if (cancelToken.IsCancellationRequested) return;

                    // Every client needs its Group set, because the group name and NebulaID are
                    // read from it. The probes read the address from IPAddresses.
                    System.Net.IPAddress.TryParse(client.IPAddress, out var address);
                    machineFound(new TargetMachine(address) 
                    {
                        HostName = client.HostName, 
                        IPAddress = client.IPAddress, 
                        GroupName = client.Group.GroupName,
                        GroupID = client.Group.NebulaID
                    });
                }
            }
            );
        }
    }
}
