/*
 * Contract for one wizard page: navigation flags, loading, saving, validation and cancellation,
 * with change notification for its state.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces
{
    public interface IWizardPageViewModel : INotifyPropertyChanged
    {
        bool CanProceed { get; }

        bool CanShowBack { get; }

        bool CanGoBack { get; }

        bool CanCancel { get; }

        bool OverridesNext { get; }

        void Cancel();

        Task Load();

        Task Save();

        Task<ValidationResult> Validate();
    }
}
