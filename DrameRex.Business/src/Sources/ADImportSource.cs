/*
 * Turns a fixed list of Active Directory computers into target machines, filtered and tagged
 * through deployMap. CollectMachines walks the list on a thread-pool thread and calls machineFound
 * once for each matching computer. It stops early when either the Cancel flag or the token is set,
 * and machines already reported stay reported.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Domain;

namespace DrameRex.Business.Sources
{
    /// <summary>
    /// Yields only computers whose parent container GUID is a key in deployMap. Each one is tagged
    /// with that group's name and console id (the id the deploy techniques hand to the installer).
    /// </summary>
    public class ADImportSource : SourceBase
    {
        private CancellationToken cancelToken;
        private readonly IEnumerable<ADComputer> adComputers;
        private readonly Dictionary<string, NebulaGroup> deployMap;
        private bool cancel;

        /// <summary>
        /// Checked before each computer, so setting it stops the walk at the next one. Nothing here
        /// resets it, so a later CollectMachines call yields no machines.
        /// </summary>
        public bool Cancel
        {
            get => cancel;
            set => cancel = value;
        }

        private static ILog Logger = LogManager.GetLogger("ActiveDirectorySource");
        public ADImportSource(CancellationToken cancelToken, IEnumerable<ADComputer> adComputers, Dictionary<string, NebulaGroup> deployMap)
        {
            ChunkSize = 20;
            DataCeiling = int.MaxValue;
            this.cancelToken = cancelToken;
            this.adComputers = adComputers;
            this.deployMap = deployMap;
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            await Task.Run(() =>
            {
                foreach (var computer in adComputers)
                {
                    if (Cancel)
                    {
                        break;
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // Keys must equal exactly the string ParentObjectGuid.ToString() produces; a
                    // map keyed in any other format matches nothing.
                    if (deployMap.ContainsKey(computer.ParentObjectGuid.ToString()))
                    {
                        machineFound(BuildFromAdSource(computer, deployMap[computer.ParentObjectGuid.ToString()]));
                    }
                }
            });
        }

        private ITargetMachine BuildFromAdSource(ADComputer adComputer, NebulaGroup nebulaGroup)
        {
            if (adComputer == null)
            {
                return null;
            }

            return new TargetMachine(null)
            {
                HostName = adComputer.Name,
                IsJoinedToDomain = true,
                ObjectGuid = adComputer.ObjectGuid,
                Domain = adComputer.Domain,
                GroupName = nebulaGroup.Name,
                GroupID = nebulaGroup.Id
            };
        }
    }
}
