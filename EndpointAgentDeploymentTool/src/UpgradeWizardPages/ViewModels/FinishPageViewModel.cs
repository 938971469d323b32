/*
 * Runs the last wizard page. It lists the migration status groups sorted by full path, and when
 * endpoints are selected it takes over the Next action. Save then probes those selected endpoints
 * and resets the wizard.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using DrameRex.Migration;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels
{
    public class FinishPageViewModel : NotifyPropertyChangedBase, IWizardPageViewModel
    {
        private readonly IMigrationStatusWorker migrationStatusWorker;

        private ObservableCollection<GroupStatus> groups;

        private readonly CancellationToken cancelToken;

        private readonly IProbeHost probeHost;

        private readonly IUpgradeViewModel upgradeViewModel;


        public bool CanProceed { get; set; } = true;

        public bool CanShowBack { get; } = true;

        public FinishPageViewModel(IMigrationStatusWorker migrationStatusWorker, IProbeHost probeHost, IUpgradeViewModel upgradeViewModel, CancellationToken cancelToken)
        {
            this.migrationStatusWorker = migrationStatusWorker;
            this.probeHost = probeHost;
            this.upgradeViewModel = upgradeViewModel;
            this.cancelToken = cancelToken;
        }

        /// <summary>
        /// Built once, sorted by FullPath, from the worker's groups. Save sets it to null so the
        /// next read rebuilds it from current data.
        /// </summary>
        public ObservableCollection<GroupStatus> Groups
        {
            get
            {
                if (groups == null)
                {
                    groups = new ObservableCollection<GroupStatus>(migrationStatusWorker.Groups.OrderBy(c => c.FullPath));
                }
                return groups;
            }
        }

        public bool CanGoBack { get; set; }

        public bool CanCancel { get; set; }

        /// <summary>
        /// True when at least one endpoint is selected. It is re-read on each access, and Load
        /// raises a change for it so the Next button reflects the current selection.
        /// </summary>
        public bool OverridesNext {
            get
            {
                return migrationStatusWorker.SelectedEndpoints.Any();
            }
        }

        public void Cancel()
        {
        }

        public Task Load()
        {
            FirePropertyChanged("OverridesNext");
            return Task.FromResult(0);
        }

        /// <summary>
        /// The endpoints are passed to the probe with the page's cancellation token, and the wizard
        /// is reset only after the probe call returns.
        /// </summary>
        public Task Save()
        {
            groups = null;
            if (OverridesNext)
            {
                var allEndPointSource = new MigrationMachineSource(migrationStatusWorker.SelectedEndpoints, cancelToken);
                probeHost.Probe(allEndPointSource, true);
                upgradeViewModel.ResetWizard();
            }
            return Task.FromResult(0);
        }

        public Task<ValidationResult> Validate()
        {
            return Task.FromResult(ValidationResult.Success);
        }
    }
}
