/*
 * Tracks one batch of target machines through a single install or uninstall job and exposes its
 * progress to the UI. The constructor copies the batch and subscribes to each target's change
 * events. Start then blocks while a background task works through the targets in parallel, calls
 * the deployment manager for each one and marks each complete. Those completion events come back
 * through Target_PropertyChanged and update the completion ratio, the state and the cancel flag.
 * CancelRemoteJob flags the targets as canceled so the loop skips any it has not reached yet, and
 * RunningTask reports the overall outcome once Start has settled it.
 */
using DrameRex.Domain;
using DrameRex.Domain.Enums;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Business;
using System.Threading;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class RemoteTaskViewModel : NotifyPropertyChangedBase
    {
        private bool isSelected;
        /// <summary>
        /// Private copy of the targets passed to the constructor. Completion, cancel and the
        /// parallel loop all read this list, and nothing here adds to it or removes from it after
        /// construction.
        /// </summary>
        private List<TargetMachineViewModel> synchronizedTargetBatch = null;
        private readonly RemoteJobType jobType;
        private readonly IDeploymentTechniqueManager deploymentManager;
        private static readonly ILog Logger = LogManager.GetLogger("RemoteTaskViewModel");
        /// <summary>
        /// Static, so one lock object is shared by every instance of this class, not just by this
        /// job.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Settled only in Start: canceled when the loop is canceled, faulted when it throws,
        /// otherwise set to true. Because the Try setters are used, any attempt after the first
        /// does nothing.
        /// </summary>
        private readonly TaskCompletionSource<bool> taskCompletion;
        /// <summary>
        /// Filled by CancelRemoteJob. Each key is a cloned snapshot of a target and its value is
        /// the live target.
        /// </summary>
        private ConcurrentDictionary<TargetMachineViewModel, TargetMachineViewModel> lastState = null;
        private double prcntgComplete = 0.0;
        private RemoteTaskState currentState = RemoteTaskState.Queued;
        private bool canCancel = false;
        /// <summary>
        /// The 0% custom format multiplies by 100 and rounds, so 0.75 shows as 75% and 1.0/3 as
        /// 33%.
        /// </summary>
        private string strCompletionRatePrcntg = "{0:0%}"; // completion percentage format
        private string remoteJobId = string.Empty;
        private int remoteTargetCount = 0;
        private const string COMPLETION_RATE_INC = "DblCompletion";

        public RemoteTaskViewModel(IEnumerable<TargetMachineViewModel> workBatchofRemoteTargets, RemoteJobType remoteJobType, IDeploymentTechniqueManager deploymentManager)
        {
            this.deploymentManager = deploymentManager;
            synchronizedTargetBatch = new List<TargetMachineViewModel>(workBatchofRemoteTargets);
            // Subscribing to every target's notifications is how progress and state follow the
            // targets without polling.
            synchronizedTargetBatch.ToList().ForEach(target => target.PropertyChanged += Target_PropertyChanged);
            jobType = remoteJobType;
            // Joins the short local time, the job type and the target count with dashes, e.g. 3:15
            // PM-Install-12 with en-US time formatting.
            remoteJobId = String.Format("{0}-{1}-{2}", DateTime.Now.ToShortTimeString(), jobType, synchronizedTargetBatch.Count());
            taskCompletion = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Awaitable outcome of the whole job. It finishes only after Start has run, since nothing
        /// else settles taskCompletion.
        /// </summary>
        public Task RunningTask { get { return taskCompletion.Task; } }

        #region View Model Meta Info

        public IEnumerable<TargetMachineViewModel> Machines
        {
            get { return synchronizedTargetBatch; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    FirePropertyChanged("IsSelected");
                }
            }
        }

        public bool CanCancel
        {
            get
            {
                // Reading recomputes the flag from the current target states and stores it, so the
                // getter never returns a stale assignment.
                return canCancel = getCanCancelNow();
            }
            private set
            {
                // A true assignment sticks only while some target is still queued and the job is
                // not Completed. False always sticks, and both cases raise the change.
                if (value)
                {
                    if (getCanCancelNow()) // only update when applicable
                        canCancel = true;
                }
                else
                    canCancel = false;
                FirePropertyChanged("CanCancel");
            }
        }

        public RemoteTaskState CurrentState
        {
            get { return currentState; }
            set
            {
                if (currentState != value)
                {
                    currentState = value;
                    FirePropertyChanged("CurrentState");
                }
            }
        }

        /// <summary>
        /// Fraction from 0 to 1 of finished targets. Raising CompletionPercentage as well keeps the
        /// formatted text in step with it.
        /// </summary>
        public double DblCompletion
        {
            get { return prcntgComplete; }
            private set
            {
                prcntgComplete = value;
                FirePropertyChanged(COMPLETION_RATE_INC);
                FirePropertyChanged("CompletionPercentage");
            }
        }

        public string CompletionPercentageLabel
        {
            get { return "Completed:"; }
        }

        public string RemoteJobIDLabel
        {
            get { return "Remote Task ID:"; }
        }

        public string CancledLabel
        {
            get { return "Task Is Canceled"; }
        }

        public string CancelText
        {
            get { return "Cancel Remote Task"; }
        }

        public string TotalTargetCountLabel
        {
            get { return "Remote Target Count:"; }
        }

        public int TotalTargetCountValue { get { return remoteTargetCount; } private set { remoteTargetCount = value; FirePropertyChanged("TotalTargetCountValue"); } }

        public string RemoteJobIDValue { get { return remoteJobId; } private set { remoteJobId = value; FirePropertyChanged("RemoteJobIDValue"); } }

        // Completion percentage
        public string CompletionPercentage
        {
            get { return string.Format(strCompletionRatePrcntg, DblCompletion); }
        }

        public bool IsExpanded
        {
            get { return false; }
        }

        #endregion View Model Meta Info

        #region Internal Methods

        /// <summary>
        /// A target that turns complete triggers a progress recompute. A target that starts
        /// installing or uninstalling moves the job to Running and asks for cancel to be enabled,
        /// which getCanCancelNow grants only while something is still queued.
        /// </summary>
        private void Target_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("IsComplete", StringComparison.InvariantCultureIgnoreCase)
                && (sender as TargetMachineViewModel).IsComplete)
            {
                handleTargetComplete();
            }
            else if ((e.PropertyName.Equals("IsInstalling", StringComparison.InvariantCultureIgnoreCase)
                    || e.PropertyName.Equals("IsUninstalling", StringComparison.InvariantCultureIgnoreCase))
                    && ((sender as TargetMachineViewModel).IsInstalling || (sender as TargetMachineViewModel).IsUninstalling))
            {
                CurrentState = RemoteTaskState.Running;
                CanCancel = true;
            }
        }

        private void handleTargetComplete()
        {
            // Counted and stored under one lock, so a target finishing at the same moment on
            // another thread cannot leave an older, lower value behind.
            lock (syncRoot)
            {
                DblCompletion = calculateCurrentCompletion(); // update our completion %, and then inturrun we update the dependant property
            }
            // Once every target is complete the ratio is exactly 1, so the job becomes Completed
            // and cancel is switched off.
            if (DblCompletion >= 1) // only call this out if we have finished
            {
                CurrentState = RemoteTaskState.Completed;
                CanCancel = false;
            }
        }

        /// <summary>
        /// Returns completed targets over total, e.g. 3 complete out of 4 gives 0.75.
        /// handleTargetComplete already holds this lock when it calls here, and Monitor locks are
        /// reentrant, so the nested lock does not block.
        /// </summary>
        private double calculateCurrentCompletion()
        {
            int total; int count; double completion;
            lock (syncRoot)
            {
                // Targets present but none complete give a plain 0. An empty batch fails the Any
                // test and reaches the division as 0.0/0.0, which is NaN.
                if (synchronizedTargetBatch.All(t => !t.IsComplete) && synchronizedTargetBatch.Any()) // special case for no completed items
                {
                    completion = 0;
                }
                else
                {
                    total = synchronizedTargetBatch.Count();
                    count = synchronizedTargetBatch.Count(t => t.IsComplete);
                    completion = (double)count / (double)total;
                }
            }
            return completion;
        }

        private bool getCanCancelNow()
        {
            // Cancel makes sense only while at least one target is still waiting in the queue.
            // Once the loop has picked up every target, nothing is left to stop.
            if (synchronizedTargetBatch.Count(t => t.IsQueued) > 0 && currentState != RemoteTaskState.Completed) // do we have anything queued up and are we, in the worst case running or queued
                return true;

            return false;
        }

        #endregion Internal Methods

        #region External Methos

        /// <summary>
        /// Returns false and changes nothing when cancel is not allowed right now. Otherwise it
        /// snapshots each target, then sets its message, clears its running flags and flags it
        /// canceled. Targets that are already complete ignore the cancel flag.
        /// </summary>
        public bool CancelRemoteJob()
        {
            if (CanCancel)
            {
                // add copy's in to the last state for restore
                lastState = new ConcurrentDictionary<TargetMachineViewModel, TargetMachineViewModel>();
                synchronizedTargetBatch.ToList().ForEach(target =>
                {
                    lastState.TryAdd((TargetMachineViewModel)target.Clone(), target);
                    target.DeploymentMessage = "Canceled";
                    target.IsInstalling = false;
                    target.IsUninstalling = false;
                    target.IsCanceled = true;
                });
                // Forces the bar to 100% directly. CurrentState is left unchanged.
                DblCompletion = 1; // update UI to close it out
                return true;
            }
            else
                return false;
        }

        /// <summary>Executes this specific installation queue (having been primed properly before hand)</summary>
        /// <param name="cancelToken">This is dynamically fed from the remote task control and its master cancel token</param>
        /// <param name="maxThreads">Predifined max threads value for this process</param>
        public void Start(CancellationToken cancelToken, int maxThreads)
        {
            // Blocks the caller until the loop has handled every target or stopped, then settles
            // RunningTask.
            try
            {
                Task t = Task.Run(() =>
                {
                    var po = new ParallelOptions();
                    // Caps how many targets run at once. -1 means no cap, while 0 or values below
                    // -1 make ParallelOptions throw, which reaches the outer catch and faults
                    // RunningTask.
                    po.MaxDegreeOfParallelism = maxThreads;
                    po.CancellationToken = cancelToken;
                    try
                    {
                        // Each iteration handles one target. When the token is set, the loop is
                        // told to stop. Iterations that see IsStopped return before the try, so
                        // those targets are never marked complete. Parallel.ForEach also watches
                        // the token itself and throws OperationCanceledException, which is caught
                        // below.
                        Parallel.ForEach(synchronizedTargetBatch.AsParallel(), po, (tvm, state) =>
                        {
                            var stateDescription = jobType == RemoteJobType.Install ? "Install" : "Uninstall";
                            _ = po.CancellationToken; // work around to get resharper to notice I am querying the token state yet it does not want to consume "po" in the process and trigger "... is  never queried errors"
                            if (po.CancellationToken.IsCancellationRequested)
                            {
                                Logger.Warn("Cancellation has been requested, aborting " + stateDescription + " to selected endpoints.");
                                state.Stop();
                            }
                                
                            if (state.IsStopped)
                                return;
                            try
                            {
                                // A canceled target skips the remote call but still runs the
                                // finally block, so it counts as complete in the progress ratio.
                                if (!tvm.IsCanceled) // this may have been proactively cancelled by user interaction
                                {
                                    ITargetMachine machine = tvm.Machine;
                                    Task<RemoteTechniqueResult> taskRun = null;
                                    if (jobType == RemoteJobType.UnInstall)
                                    {
                                        // The running flag is raised before IsQueued is cleared.
                                        // If this target was queued, it still counts as queued
                                        // when Target_PropertyChanged asks to enable cancel.
                                        tvm.IsUninstalling = true;
                                        tvm.IsQueued = false;
                                        taskRun = deploymentManager.TryUninstallFromTarget(machine, cancelToken);
                                    }
                                    else
                                    {
                                        tvm.IsInstalling = true;
                                        tvm.IsQueued = false;
                                        taskRun = deploymentManager.TryDeployToTarget(machine, cancelToken);
                                    }
                                    RemoteTechniqueResult res = null;
                                    try
                                    {
                                        // Blocks this worker until the remote call ends. A failure
                                        // shows up here as an exception, which is logged and
                                        // leaves res null.
                                        taskRun.Wait();
                                        res = taskRun.Result;
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error(e);
                                    }

                                    // A null result means the call threw. A result with IsSuccess
                                    // false carries its error and output, which go to the log and
                                    // to ExtendedMessage for the view-log action.
                                    if (res == null)
                                    {
                                        tvm.IsFailure = true;
                                        tvm.DeploymentMessage = "Error performing " + stateDescription + ". Please see log file for errors.";
                                    }
                                    else if (!res.IsSuccess)
                                    {
                                        string message = "ErrorMessage:" + res.ErrorMessage + Environment.NewLine + "Output:" + res.Output;
                                        Logger.Error(message);
                                        tvm.IsFailure = true;
                                        tvm.DeploymentMessage = "Error performing " + stateDescription + ". Please see log file for errors.";
                                        tvm.ExtendedMessage = message;
                                    }
                                    else
                                    {
                                        tvm.DeploymentMessage = "Successfully performed " + stateDescription;
                                        tvm.ExtendedMessage = res.Output;
                                    }
                                }
                                else
                                    Logger.Info(String.Format("Remote {0} for taret machine: {1} was cancelled.", stateDescription, tvm.Machine));
                            }
                            finally
                            {
                                // Runs for every target the loop reached, whether it succeeded,
                                // failed or was canceled. IsComplete is set last, and its event is
                                // what drives handleTargetComplete.
                                tvm.IsUninstalling = false;
                                tvm.IsInstalling = false;
                                tvm.IsQueued = false;
                                tvm.IsComplete = true;
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when Parallel.ForEach sees the canceled token. RunningTask is
                        // canceled here, so the TrySetResult that follows later finds the source
                        // already settled and does nothing.
                        Logger.Info("Cancelled");
                        CurrentState = RemoteTaskState.Completed;
                        taskCompletion.TrySetCanceled();
                    }
                });

                // ensures that exceptions are wrapped in the AggregateException wrapper, making you always deal with that exception
                t.Wait();
                // Reached after the loop ends normally, or after a cancel the inner catch has
                // already recorded.
                if (t.IsCanceled)
                {
                    taskCompletion.TrySetCanceled();
                }
                else
                {
                    taskCompletion.TrySetResult(true);
                }
            }
            catch (Exception e)
            {
                // special caveat, we dont do anything to correct the various queues, likely in a excpetlonal case we were unable to gracefully handle it
                Logger.Error(e);
                // Any other failure faults RunningTask, for example an exception thrown by a loop
                // body outside the guarded Wait, which arrives wrapped in an AggregateException.
                taskCompletion.TrySetException(e);
            }
        }
        #endregion External Methos
    }
}
