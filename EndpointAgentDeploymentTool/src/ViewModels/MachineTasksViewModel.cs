/*
 * Queues remote install and uninstall jobs for endpoint machines and keeps the counts and filters
 * that the UI binds to up to date. Deploy and Uninstall wrap each chosen endpoint in a queued
 * TargetMachineViewModel, group them into one RemoteTaskViewModel batch and add that batch to
 * remoteBatches under syncLock. A background loop, started by the constructor, takes the first
 * batch in Queued state, starts it with the thread limit read from settings, and waits for it
 * before looking for the next one, so this loop runs one batch at a time. Property changes from
 * endpoints and batches raise all the count and filter properties again. When a batch reaches
 * Completed it is removed on the dispatcher, and AllBatchesCompleted is raised whenever the list
 * is then empty.
 */
using Common.Logging;
using DrameRex.Business;
using DrameRex.Domain;
using DrameRex.Domain.Enums;
using EndpointAgentDeploymentTool.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class MachineTasksViewModel : NotifyPropertyChangedBase, IMachineTasksViewModel, IDeployHost
    {
        /// <summary>
        /// Batches are kept in the order they were added, and the loop always takes the first
        /// queued one. Deploy, Uninstall, the completion handler, the clear method and the loop all
        /// add, remove or read it under syncLock.
        /// </summary>
        protected readonly ObservableCollection<RemoteTaskViewModel> remoteBatches = new ObservableCollection<RemoteTaskViewModel>();
        protected readonly ActionCommand cancelMachines = null;
        protected readonly ActionCommand cancelQueuedMachines = null;
        protected readonly ICommand cancelRemoteTask =  null;
        protected readonly IDeploymentTechniqueManager deploymentManager = null;
        protected readonly ILoginViewModel loginViewModel = null;
        protected readonly IMessageBox messageBox = null;
        private static readonly ILog Logger = LogManager.GetLogger("MachineTasksViewModel");
        /// <summary>
        /// There are three locks. propertyFireLock keeps one round of notifications from
        /// interleaving with another, remoteTaskLock serializes the batch-change handler, and
        /// syncLock guards remoteBatches.
        /// </summary>
        private readonly object propertyFireLock = new object();
        private readonly object remoteTaskLock = new object();
        private readonly object syncLock = new object();

        /// <summary>
        /// Set once, in the constructor. It stops the polling loop and is passed to every batch the
        /// loop starts.
        /// </summary>
        private CancellationToken cancelToken;
        private FilterView filterView = FilterView.All;

        /// <summary>
        /// The thread limit is clamped to the range 1 to 100, and 10 is used when the setting
        /// cannot be read.
        /// </summary>
        private const int defaultAmountOfParallel = 10;
        private const int minAmountOfParallel = 1;
        private const int maxAmountOfParrallel = 100;

        /// <summary>
        /// Passed as the limit argument to Start for every batch.
        /// </summary>
        private int maxThreads;
        /// <summary>
        /// Non-null only while the loop is waiting on a batch; while it is set, the loop does not
        /// pick another batch.
        /// </summary>
        private RemoteTaskViewModel currentlyRunningTask = null;

        /// <summary> 
        /// Triggered after the queued batch completes. 
        /// </summary>
        public event EventHandler AllBatchesCompleted;

        /// <summary>
        /// Command for cancelling endpoints that have not 
        /// finished install/uninstall yet.
        /// </summary>
        public ActionCommand CancelMachines { get { return cancelMachines; } }


        public ActionWithParam<object> ToggleClickCommand { get; private set; }

        /// <summary>
        /// True when any selected endpoint is still queued.
        /// </summary>
        public bool HasQueued
        { get { return FilteredEndpoints.Any(a => a.IsSelected && a.IsQueued); } }

        /// <summary>
        /// True when there are still remote operations underway.
        /// </summary>
        public bool HasUnfinished {  get { return (QueuedCount > 0 || RunningCount > 0); } }

        /// <summary>
        /// Deploy and Uninstall append to this collection. The counts read all of it whatever the
        /// filter, while HasQueued reads only the filtered view.
        /// </summary>
        private ObservableCollection<TargetMachineViewModel> TargetEndpoints { get; set; }

        /// <summary>
        /// FilteredEndpoints - gets a filtered collection of TargetEndpoints
        /// </summary>
        public ObservableCollection<TargetMachineViewModel> FilteredEndpoints
        {
            get
            {
                // The All filter returns the live collection, but every other filter returns a new
                // snapshot. A bound list therefore updates only when FilteredEndpoints is raised
                // again, which FireAllProperties does on every endpoint change.
                switch (filterView)
                {
                    case FilterView.All:
                        return TargetEndpoints;
                    case FilterView.Failed:
                        return new ObservableCollection<TargetMachineViewModel>(TargetEndpoints.Where(w => w.IsFailure));
                    case FilterView.Queued:
                        return new ObservableCollection<TargetMachineViewModel>(TargetEndpoints.Where(w => w.IsQueued));
                    case FilterView.Running:
                        return new ObservableCollection<TargetMachineViewModel>(TargetEndpoints.Where(w => w.IsInstalling || w.IsUninstalling));
                    case FilterView.Success:
                        // An endpoint counts as a success only if it is complete and neither
                        // failed nor cancelled. SuccessCount applies the same test.
                        return new ObservableCollection<TargetMachineViewModel>(TargetEndpoints.Where(w => w.IsComplete && !w.IsFailure && !w.IsCanceled));
                    case FilterView.Cancelled:
                        return new ObservableCollection<TargetMachineViewModel>(TargetEndpoints.Where(w => w.IsCanceled));
                    default:
                        return TargetEndpoints; // Any incorrect input, should give the entire list
                }
            }
        }

        /// <summary>
        /// True when the DeploymentTechniqueManager is ready.
        /// </summary>
        public bool IsReady
        { get { return deploymentManager.IsReady;  } }

        /// <summary>
        /// Queued Tasks Count
        /// </summary>
        public int QueuedCount
        {
            get { return TargetEndpoints.Where(w => w.IsQueued).Count(); }
        }

        /// <summary>
        /// Running Tasks Count
        /// </summary>
        public int RunningCount
        {
            get { return TargetEndpoints.Where(w => w.IsInstalling || w.IsUninstalling).Count(); }
        }

        /// <summary>
        /// Success Tasks Count
        /// </summary>
        public int SuccessCount
        {
            get { return TargetEndpoints.Where(w => w.IsComplete && !w.IsFailure & !w.IsCanceled).Count(); }
        }

        /// <summary>
        /// Fail Tasks Count
        /// </summary>
        public int FailCount
        {
            get { return TargetEndpoints.Where(w => w.IsFailure).Count(); }
        }

        /// <summary>
        /// Cancel Tasks Count
        /// </summary>
        public int CancelCount
        {
            get { return TargetEndpoints.Where(w => w.IsCanceled).Count(); }
        }

        /// <summary>
        /// The dispatcher goes to the base class. The thread limit is loaded before the loop starts
        /// so that the first batch sees it, and the loop then runs for the life of the object until
        /// the token is cancelled.
        /// </summary>
        public MachineTasksViewModel(ILoginViewModel loginViewModel, 
            IDispatcher dispatcher, 
            IDeploymentTechniqueManager deploymentManager, 
            IMessageBox messageBox, 
            CancellationToken ct)
            : base(dispatcher)
        {
            if (loginViewModel == null)
                throw new ArgumentNullException("loginViewModel");

            if (deploymentManager == null)
                throw new ArgumentNullException("deploymentManager");

            if (messageBox == null)
                throw new ArgumentNullException("messageBox");

            this.loginViewModel = loginViewModel;
            this.deploymentManager = deploymentManager;
            this.messageBox = messageBox;
            this.cancelToken = ct;
            // Passes the manager's readiness on to the hosts that wait for IsReady.
            this.deploymentManager.PropertyChanged += (s, e) => { if (e.PropertyName == "IsReady") FirePropertyChanged("IsReady"); };

            TargetEndpoints = new ObservableCollection<TargetMachineViewModel>();
            cancelMachines = new ActionCommand
            {
                Action = CancelMachinesExecutions
            };

            LoadMaxAllowedThreadsFromSettings();

            StartRunningTasks();

            ToggleClickCommand = new ActionWithParam<object>(ToggleClick);
        }

        /// <summary>
        /// Call this function to install SIRIUS.
        /// Returns upon completion.
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="machines"></param>
        public Task Deploy(NetworkCredViewModel vm, IEnumerable<EndpointMachineViewModel> machines)
        {
            // The checks run in a fixed order. A null vm throws. A manager that is not ready shows
            // an alert, and an empty selection logs a warning; both return a task with no work. A
            // blank account token throws before anything is queued. Otherwise the method returns
            // the batch's RunningTask, and the background loop starts the batch later.
            if (vm == null)
            {
                Logger.Info(@"Could not deploy with null vm");
                throw new ArgumentNullException("vm");
            }

            if (!deploymentManager.IsReady)
            {
                messageBox.Alert("Installer downloads are in progress, please try again shortly.", GlobalStrings.Warning);
                // Running an empty lambda gives callers a task they can await just as they await a
                // real batch.
                return Task.Run(() => { return; });
            }

            if (machines == null || !machines.Any())
            {
                Logger.Warn("No machines were selected for remote deploy");
                return Task.Run(() => { return; });
            }

            // One credential is shared by every endpoint in the batch.
            NetworkCredential cred = new NetworkCredential(vm.Username, vm.Password);
            // The machines sequence is enumerated several times here: by Any, by Count and by the
            // foreach.
            List<TargetMachineViewModel> taskMachines = new List<TargetMachineViewModel>(machines.Count());

            DrameRex.Domain.Encryption.AESEncryption encryption = new DrameRex.Domain.Encryption.AESEncryption();

            if (String.IsNullOrWhiteSpace(loginViewModel.AccountToken)) {
                Logger.Info(@"Missing Account Token");
                throw new ApplicationException("Configuration Error: Account Token missing.");
            }

            string base64Key = loginViewModel.AccountToken;

            // The key is derived from the account token, which was checked above to be non-blank.
            encryption.Key = DrameRex.Domain.Encryption.AESEncryption.GetEncryptionKey(base64Key);

            foreach (EndpointMachineViewModel m in machines)
            {
                TargetMachineViewModel t = new TargetMachineViewModel(messageBox)
                {
                    Machine = m.Machine,
                    IsQueued = true,
                };
                t.Machine.RemoteAdminCredentials = cred;
                // Clears the selection on the source endpoint once it has been queued.
                m.IsSelected = false;
                t.Machine.NebulaUri = loginViewModel.NebulaUri;
                t.Machine.AccountToken = loginViewModel.AccountToken;
                t.Machine.SiriusChannel = "release";
                // Every property change on this endpoint refreshes all counts and filters through
                // FireAllProperties.
                t.PropertyChanged += OnTargetMachinePropertyChanged;
                // The same target is recorded in three places: the endpoint's Deployments, this
                // batch and TargetEndpoints.
                m.Deployments.Add(t);
                taskMachines.Add(t);
                TargetEndpoints.Add(t);
            }

            var rt = new RemoteTaskViewModel(taskMachines, RemoteJobType.Install, deploymentManager);
            rt.PropertyChanged += OnTaskPropertyChanged;
            // Only install batches are marked selected; Uninstall leaves IsSelected unset.
            rt.IsSelected = true;

            // Locked because the background loop reads remoteBatches at the same time.
            lock (syncLock)
            {
                remoteBatches.Add(rt);
            }

            return rt.RunningTask;
        }

        /// <summary>
        /// Call this function to uninstall SIRIUS.
        /// Returns upon completion.
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="machines"></param>
        public Task Uninstall(NetworkCredViewModel vm, IEnumerable<EndpointMachineViewModel> machines)
        {
            // Unlike Deploy, this method does not check IsReady or the account token, it sets
            // RemoteJobType on each target, and it builds the credential before checking the
            // machine list.
            if (vm == null)
            {
                Logger.Info(@"Could not uninstall with null vm");
                throw new ArgumentNullException("vm");
            }

            NetworkCredential cred = new NetworkCredential(vm.Username, vm.Password);

            if (machines == null || !machines.Any())
            {
                Logger.Warn("No machines were selected for remote uninstall");
                return Task.Run(() => { return; });
            }

            List<TargetMachineViewModel> taskMachines = new List<TargetMachineViewModel>(machines.Count());
            foreach (EndpointMachineViewModel m in machines)
            {
                TargetMachineViewModel t = new TargetMachineViewModel(messageBox)
                {
                    Machine = m.Machine,
                    IsQueued = true,
                };
                t.Machine.RemoteAdminCredentials = cred;
                m.IsSelected = false;
                t.PropertyChanged += OnTargetMachinePropertyChanged;
                t.RemoteJobType = RemoteJobType.UnInstall;
                m.Deployments.Add(t);
                taskMachines.Add(t);
                TargetEndpoints.Add(t);
            }

            Logger.Info(String.Format(@"{0} machines queued for uninstall.", machines.Count()));

            var rt = new RemoteTaskViewModel(taskMachines, RemoteJobType.UnInstall, deploymentManager);
            rt.PropertyChanged += OnTaskPropertyChanged;
            lock (syncLock)
            {
                remoteBatches.Add(rt);
            }

            return rt.RunningTask;
        }

        protected void OnAllRemoteBatchesCompleted(EventArgs e)
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            EventHandler handler = AllBatchesCompleted;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Anything that is not a checked ToggleButton resets the filter to All. Otherwise the Tag
        /// text is parsed, and only the five named filters are accepted; for example, a Tag of
        /// "Failed" selects FilterView.Failed, and a Tag of "All" falls to the default branch.
        /// </summary>
        private void ToggleClick(object sender)
        {
            var toggleButton = sender as ToggleButton;

            if (toggleButton == null || !toggleButton.IsChecked.Value)
            {
                this.filterView = FilterView.All;
            }
            else
            {
                FilterView fv;
                Enum.TryParse(toggleButton.Tag.ToString(), out fv);

                switch (fv)
                {
                    case FilterView.Queued:
                    case FilterView.Running:
                    case FilterView.Success:
                    case FilterView.Failed:
                    case FilterView.Cancelled:
                        this.filterView = fv;
                        break;
                    default:
                        this.filterView = FilterView.All;
                        break;
                }
            }

            // Raising this makes the bound list read the getter again and receive a fresh snapshot
            // for the new filter.
            FirePropertyChanged("FilteredEndpoints");
        }


        /// <summary>
        /// Any property change on any endpoint refreshes all seven properties, whichever property
        /// actually changed.
        /// </summary>
        private void OnTargetMachinePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FireAllProperties();
        }

        /// <summary>
        /// Fires all the properties when a change has occurred 
        /// but there's no way to actually catch the change event.
        /// </summary>
        private void FireAllProperties()
        {
            // Endpoints and batches can report changes from several threads, and this lock keeps
            // each round of seven notifications together.
            lock (propertyFireLock)
            {
                FirePropertyChanged("HasQueued");
                FirePropertyChanged("QueuedCount");
                FirePropertyChanged("RunningCount");
                FirePropertyChanged("SuccessCount");
                FirePropertyChanged("FailCount");
                FirePropertyChanged("CancelCount");
                FirePropertyChanged("FilteredEndpoints");
            }
        }
        

        /// <summary>
        /// Cancels every queued endpoint, not just the selected ones, and leaves running endpoints
        /// alone. It then unsubscribes from every batch, so later state changes neither remove
        /// batches nor raise AllBatchesCompleted, and finally empties the list. A batch the loop is
        /// already waiting on is still awaited.
        /// </summary>
        public void CancelAndClearAllTasks()
        {
            CancelAllQueuedMachines();

            foreach (RemoteTaskViewModel rmTask in remoteBatches)
            {
                rmTask.PropertyChanged -= OnTaskPropertyChanged;
            }

            lock (syncLock)
            {
                remoteBatches.Clear();
            }
            FireAllProperties();
        }

        /// <summary>
        /// Reads the setting, writes the same value back and saves it, then clamps it. For example,
        /// 0 becomes 1, 250 becomes 100 and 25 stays 25. The saved value is the unclamped one, and
        /// any exception while reading or saving sets the limit to 10.
        /// </summary>
        private void LoadMaxAllowedThreadsFromSettings()
        {
            try {
                int amount = Settings.Default.MaxRemoteParallelTasks;
                Settings.Default.MaxRemoteParallelTasks = amount;
                Settings.Default.Save();

                if (amount < minAmountOfParallel) {
                    maxThreads = minAmountOfParallel;
                } else if (amount > maxAmountOfParrallel) {
                    maxThreads = maxAmountOfParrallel;
                } else {
                    maxThreads = amount;
                }

            } catch (Exception ex) {
                Logger.Error(String.Format(@"Error loading the allowed amount of threads for remote operations, default value of {0} will be used. {1}", defaultAmountOfParallel, ex.ToString()));
                maxThreads = defaultAmountOfParallel;
            }
        }

        /// <summary>
        /// Cancels only endpoints that are both selected and still queued. ToList fixes that set
        /// before the first CancelDeployment call changes any state.
        /// </summary>
        private void CancelMachinesExecutions()
        {
            foreach (TargetMachineViewModel t in TargetEndpoints.Where(m => m.IsSelected && m.IsQueued).ToList())
            {
                t.CancelDeployment();
            }
        }

        /// <summary>
        /// Cancels every queued endpoint regardless of selection.
        /// </summary>
        private void CancelAllQueuedMachines()
        {
            foreach (TargetMachineViewModel t in TargetEndpoints.Where(m => m.IsQueued).ToList())
            {
                t.CancelDeployment();
            }
        }

        /// <summary>
        /// Any batch property change refreshes all properties. Only CurrentState changes go through
        /// the dispatcher, and only the Completed state removes the batch; a batch left in any
        /// other state stays in the list. For example, with two batches, the first completion
        /// leaves one batch and raises no event, and the second empties the list and raises
        /// AllBatchesCompleted.
        /// </summary>
        void OnTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (remoteTaskLock)
            {
                RemoteTaskViewModel rt = sender as RemoteTaskViewModel;
                // Senders that are not batches are ignored.
                if (rt == null) return;

                // Remove the task from RemoteBatches collection since it is completed
                if (e.PropertyName.Equals(@"CurrentState"))
                {
                    // On the UI thread Invoke runs the removal at once; from a worker thread the
                    // application's dispatcher posts it, so this lock is never held while waiting
                    // for the UI thread and FireAllProperties below may run first.
                    dispatcher.Invoke(new Action(() =>
                    {
                        switch (rt.CurrentState)
                        {
                            case RemoteTaskState.Completed:
                                lock (syncLock) {
                                    if (remoteBatches.Contains(rt)) {
                                        remoteBatches.Remove(rt);
                                    }
                                }
                                break;
                            default:
                                break;
                        }

                        FirePropertyChanged("HasQueued");

                        // This is checked after every CurrentState change, so the event can fire
                        // more than once while the list stays empty.
                        if (!remoteBatches.Any())
                        {
                            OnAllRemoteBatchesCompleted(new EventArgs());
                        }
                    }));
                }

                FireAllProperties();
            }
            
        }

        /// <summary>
        /// Polls every two seconds for a queued batch. The sleep waits on the token's WaitHandle,
        /// so a cancellation wakes it at once. If the token is cancelled during Wait, the wait
        /// throws and the loop ends.
        /// </summary>
        private void StartRunningTasks()
        {
            Task.Run(() => {
                RemoteTaskViewModel nextTask = null;

                while (!cancelToken.IsCancellationRequested) {
                    //skip this run if a task is already running or there isn't a task to run
                    if (this.currentlyRunningTask == null) {
                        // The UI thread adds and removes batches while this loop reads them.
                        lock (syncLock) {
                            nextTask = remoteBatches.FirstOrDefault(r => r.CurrentState == RemoteTaskState.Queued);
                        }

                        if (nextTask != null) {
                            this.currentlyRunningTask = nextTask;

                            nextTask.Start(cancelToken, this.maxThreads);
                            nextTask.RunningTask.Wait(cancelToken); //block thread until task completes or is cancelled

                            this.currentlyRunningTask = null;

                            // Skips the sleep so that the next queued batch can start straight
                            // away.
                            continue;
                        }
                    }

                    //sleep for 2 seconds
                    if(!cancelToken.IsCancellationRequested)
                        cancelToken.WaitHandle.WaitOne(2000);
                }
            } , cancelToken);
        }
    }
}
