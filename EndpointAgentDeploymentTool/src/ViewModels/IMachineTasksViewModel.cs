/*
 * Extends IDeployHost with cancellation of all tasks, queued and unfinished flags, per-state
 * counts, a filtered endpoint collection and an event for when all batches complete.
 */
using System;
using System.ComponentModel;

using System.Collections.ObjectModel;


namespace EndpointAgentDeploymentTool.ViewModels
{
    public interface IMachineTasksViewModel : IDeployHost, INotifyPropertyChanged
    {
        void CancelAndClearAllTasks();

        ActionCommand CancelMachines { get; }

        bool HasQueued { get; }

        bool HasUnfinished { get; }

        ObservableCollection<TargetMachineViewModel> FilteredEndpoints { get; }
        event EventHandler AllBatchesCompleted;

        int QueuedCount { get; }
        int RunningCount { get; }
        int SuccessCount { get; }
        int FailCount { get; }
    }
}
