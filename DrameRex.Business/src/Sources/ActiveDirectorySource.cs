/*
 * Hands machine discovery to IActiveDirectoryService, passing on SourceBase's CredentialsToUse and
 * the ChunkSize of 20 set in the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Domain;

namespace DrameRex.Business.Sources
{
    public class ActiveDirectorySource : SourceBase
    {
        public ActiveDirectorySource(CancellationToken cancelToken, IActiveDirectoryService adService)
        {
            ChunkSize = 20;
            DataCeiling = int.MaxValue;
            this.cancelToken = cancelToken;
            this.adService = adService;
        }

        private static ILog Logger = LogManager.GetLogger("ActiveDirectorySource");
        private CancellationToken cancelToken;
        private CancellationTokenSource cancelSource;
        private readonly IActiveDirectoryService adService;

        /// <summary>
        /// Has an effect only while a collection is running, because each CollectMachines call
        /// replaces cancelSource. A call before the first run does nothing, and a call after a run
        /// does not stop the next one.
        /// </summary>
        public void Cancel()
        {
            if (cancelSource != null && !cancelSource.IsCancellationRequested)
            {
                cancelSource.Cancel();
            }
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            cancelSource = new CancellationTokenSource();
            // The linked token fires when either the constructor's token or Cancel() fires.
            var cancelToken = CancellationTokenSource.CreateLinkedTokenSource(this.cancelToken, cancelSource.Token).Token;
            adService.NetworkCredentialsToUse = CredentialsToUse;
            await adService.CollectMachines(machineFound, ChunkSize.Value, cancelToken);
        }
    }
}
