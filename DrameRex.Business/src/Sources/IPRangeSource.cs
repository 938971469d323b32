/*
 * Produces one target machine per IP address that IPRangeService returns, either for a mask or for
 * a start–end pair. All work runs synchronously on the caller's thread, and an already-completed
 * task is returned afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DrameRex.Domain;

namespace DrameRex.Business.Sources
{
    public class IPRangeSource : SourceBase
    {
        public IPRangeSource(IPRangeService ipRangeService, string mask)
        {
            this.ipRangeService = ipRangeService;
            this.mask = mask;
        }
        public IPRangeSource(IPRangeService ipRangeService, string ipStart, string ipEnd)
        {
            this.ipRangeService = ipRangeService;
            this.ipStart = ipStart;
            this.ipEnd = ipEnd;
        }

        private readonly IPRangeService ipRangeService;
        private readonly string mask;
        private string ipStart;
        private string ipEnd;

        public override Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            IEnumerable<IPAddress> result = null;
            // The mask wins when both forms are set. With neither form set, or with an empty
            // range, machineFound is never called.
            if (!string.IsNullOrEmpty(mask))
            {
                result = ipRangeService.GetRange(mask);
            }
            else if (!string.IsNullOrEmpty(ipStart) && !string.IsNullOrEmpty(ipEnd))
            {
                result = ipRangeService.GetRange(ipStart, ipEnd);
            }

            if (result != null && result.Any())
            {
                foreach (var address in result)
                {
                    machineFound(new TargetMachine(address));
                }
            }
            return Task.Delay(0);
        }
    }
}
