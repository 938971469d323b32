/*
 * Turns one caller-supplied name and optional IP address into a single target machine, reported to
 * the callback once per CollectMachines call.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DrameRex.Domain;

namespace DrameRex.Business.Sources
{
    public class SingleMachineSource : SourceBase
    {
        protected internal string MachineName { get; } = string.Empty;
        protected internal IPAddress IpAddress { get; }

        public SingleMachineSource(string machineName)
        {
            MachineName = machineName;
        }

        /// <summary>
        /// Chains to the name constructor first, so MachineName takes the given name, null by
        /// default, before IpAddress is set.
        /// </summary>
        public SingleMachineSource(IPAddress ipAddress, string machineName = null) : this(machineName)
        {
            IpAddress = ipAddress;
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            await Task.Run(() =>
                           {
                               var machine = new TargetMachine(null)
                                             {
                                              HostName = MachineName
                                             };

                               // With no address, IPAddresses is left as TargetMachine created it.
                               if (IpAddress != null)
                               {
                                   machine.IPAddresses.Add(IpAddress);
                               }

                               machineFound(machine);
                           });
        }
    }
}
