/*
 * Drives the deployment tool's main window. The constructor connects shared services and child
 * view models to one CancellationTokenSource and builds the navigation menu; the remaining methods
 * change screens and start probes. Every probe path (IP range dialog, Active Directory, AD import,
 * file or command line) produces an ISource for the probing manager, whose MachineFound callback
 * adds machines to EndpointsModel on the dispatcher. Probe tasks are tracked under a lock so
 * shutdown can ask before interrupting them. A command-line run parses switches, logs in, probes,
 * selects all machines, deploys or uninstalls, exports results and exits.
 */
using Beacon;
using Common.Logging;
using DrameRex.Business;
using DrameRex.Business.Probing;
using DrameRex.Business.Services;
using DrameRex.Business.Sources;
using DrameRex.Domain;
using DrameRex.Domain.Enums;
using DrameRex.Migration.Data.Connectivity;
using EndpointAgentDeploymentTool.AutoUpdate;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.Telemetry;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// One instance plays several host roles at once, so the constructor passes `this` to child
    /// view models and to the updater as their probe, navigation, application and modal host.
    /// </summary>
    public class ViewModel : NotifyPropertyChangedBase, IProbeHost, INavHost, IApplicationHost, IModalHost
    {
        #region Fields
        /// <summary>
        /// Lock shared by EmitFiles and UnloadFiles, so extracting the bundled binaries and
        /// scheduling their removal never overlap.
        /// </summary>
        private object sync = new object();
        private CurrentScreenEnum currentScreen = CurrentScreenEnum.Home;
        /// <summary>
        /// Set through a ref argument by EmitFiles once extraction has been attempted.
        /// LoadMBRemoteFiles reads it to skip repeat extraction, and PrepForClose passes it to
        /// UnloadFiles to decide whether cleanup is needed.
        /// </summary>
        private bool mbRemoteLoaded;
        private readonly IDeploymentTechniqueManager deploymentManager;
        private readonly IProbingTechniqueManager probingManager;
        /// <summary>
        /// Guards runningTasks. Tasks are added on the caller's thread and removed by a
        /// continuation on a pool thread, so every access takes this lock.
        /// </summary>
        private readonly object runningTasksSync = new object();
        /// <summary>
        /// Probe tasks started by StartProbe. CanShutDown reads it to decide whether to ask before
        /// closing.
        /// </summary>
        private readonly List<Task> runningTasks;
        private ICommand changeSiteCommand;
        private MenuItemViewModel homeMenuItem;
        private MenuItemViewModel adMenuItem;
        private MenuItemViewModel discoveryMenuItem;
        private MenuItemViewModel endpointsMenuItem;
        private MenuItemViewModel tasksMenuItem;
        private MenuItemViewModel settingsMenuItem;
        private MenuItemViewModel upgradeMenuItem;
        private MenuItemViewModel aboutMenuItem;
        private readonly IMessageBox messageBox;
        private readonly IDialogHost dialogHost;
        private readonly INebulaCommunication nebulaCommunication;
        private readonly IOneViewService oneViewService;
        private readonly ISiriusUpdater siriusUpdater;
        private readonly IActiveDirectoryService adService;
        /// <summary>
        /// Created on first use by SendStartupTelemetry. PrepForClose disposes it and sets it back
        /// to null, so a later telemetry send builds a new one.
        /// </summary>
        internal ITelemetryController telemetryController;
        #endregion

        #region Properties
        /// <summary>
        /// Filled once in the constructor. ChangeScreen toggles IsEnabled on each entry that
        /// carries a screen parameter.
        /// </summary>
        public ObservableCollection<MenuItemViewModel> MenuItems
        {
            get;
            private set;
        }
        public MenuItemViewModel DeployCommand { get; set; }
        public MenuItemViewModel UninstallCommand { get; set; }
        public MenuItemViewModel ClearResultsCommand { get; set; }
        public string Title { get { return "Draberia Discovery and Deployment"; } }

        public string Header { get { return "Draberia"; } }

        public ILoginViewModel LoginViewModel { get; private set; }

        /// <summary>
        /// The single source whose token reaches the probing manager, the child view models and the
        /// updater. PrepForClose cancels it, and the command-line run polls it while waiting for
        /// probing to finish.
        /// </summary>
        public CancellationTokenSource CancelSource { get; private set; }

        public CurrentScreenEnum CurrentScreen
        {
            get
            {
                return currentScreen;
            }
            private set
            {
                // Raises the change notification only when the screen actually changes, so
                // re-selecting the same screen does not notify bindings.
                if (value != currentScreen)
                {
                    currentScreen = value;
                    FirePropertyChanged("CurrentScreen");
                }
            }
        }

        public AboutViewModel AboutModel { get; private set; }

        public DiscoveryViewModel DiscoveryModel { get; private set; }
        public EndpointsViewModel EndpointsModel { get; private set; }
        public IMachineTasksViewModel TasksModel { get; private set; }
        public RemoteTaskViewModel RemoteTask { get; private set; }
        public ActiveDirectoryViewModel ADViewModel { get; private set; }
        public UpgradeViewModel UpgradeModel { get; private set; }
        public HomePanelViewModel HomeViewModel { get; private set; }
        public SitesViewModel SitesViewModel { get; private set; }
        public ICommunicateWithSql SqlConnectivity { get; private set; }

        public ICommand ChangeSiteCommand
        {
            get
            {
                // Created on first read and reused by every later read.
                if (changeSiteCommand == null)
                {
                    changeSiteCommand = new ActionCommand { Action = ExecuteChangeSiteCommand };
                }
                return changeSiteCommand;
            }
        }

        private bool isBusy = false;
        /// <summary>
        /// Set by Clear, Cancel and Refresh from the UI thread before their background work starts,
        /// and cleared from inside that background work.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    FirePropertyChanged("IsBusy");
                }
            }
        }
        /// <summary>
        /// Path taken from -results for a command-line run. The completion handler exports the
        /// endpoint results to it.
        /// </summary>
        private string resultsOutput = string.Empty;
        private bool shouldShowUpgrade = false;
        /// <summary>
        /// When set by -telemetryUrl, this replaces the production telemetry base URL from
        /// settings.
        /// </summary>
        private string telemetryUrl;
        /// <summary>
        /// Set by -telemetryUseProxy. It decides whether the telemetry controller receives the
        /// login view model's proxy settings when it is created.
        /// </summary>
        private bool telemetryUseProxy;

        private bool isModalVisible = false;
        /// <summary>
        /// Set to true by ShowModal and to false by DismissModal.
        /// </summary>
        public bool IsModalVisible
        {
            get { return isModalVisible; }
            set
            {
                if (isModalVisible != value)
                {
                    isModalVisible = value;
                    FirePropertyChanged("IsModalVisible");
                }
            }
        }

        private InWindowModalDialogViewModel modalViewModel;
        public InWindowModalDialogViewModel ModalViewModel
        {
            get
            {
                return modalViewModel;
            }
            set
            {
                if (modalViewModel != value)
                {
                    modalViewModel = value;
                    FirePropertyChanged("ModalViewModel");
                }
            }
        }

        private CancellationToken adCancelToken;
        /// <summary>
        /// Kept so Clear, Cancel, Refresh and ClearData can cancel the Active Directory
        /// enumeration. Each ActiveDirectory call replaces it with a new source.
        /// </summary>
        private ISource activeDirectorySource;
        private CancellationToken adImportCancelToken;
        private ISource adImportSource;

        /// <summary>
        /// Bound to keyboard search; forwards to the Active Directory view model's next-result
        /// search.
        /// </summary>
        public ICommand KeySearchNextCommand
        {
            get;
            private set;
        }
        public ICommand KeySearchPrevCommand
        {
            get;
            private set;
        }
        #endregion

        #region Constructors

        protected readonly TaskScheduler viewModelTaskSchduler = null;

        /// <summary>
        /// Builds the probing manager from the deployment manager's probed ports, then the child
        /// view models, all sharing CancelSource.Token. If any step throws, the user is alerted
        /// (when a message box was supplied), the error is logged as fatal and Exit runs.
        /// </summary>
        public ViewModel(IMessageBox messageBox,
                         IDispatcher dispatcher,
                         IDialogHost dialogHost,
                         INebulaCommunication nebulaCommunication,
                         IOneViewService oneViewService,
                         ILoginViewModel loginViewModel,
                         IDeploymentTechniqueManager deploymentTechniqueManager,
                         IMachineTasksViewModel tasksViewModel,
                         CancellationTokenSource cancelSource)
            : base(dispatcher)
        {
            try
            {
                runningTasks = new List<Task>();

                this.messageBox = messageBox;
                this.dialogHost = dialogHost;
                CancelSource = cancelSource;

                this.nebulaCommunication = nebulaCommunication;
                this.oneViewService = oneViewService;

                // A setting below one minute falls back to five. For example, 0 gives a 5-minute
                // timeout, while 12 gives 12 minutes.
                var downMinutes = Settings.Default.DownloadTimeoutMinutes < 1 ? 5 : Settings.Default.DownloadTimeoutMinutes;
                this.nebulaCommunication.Timeout = TimeSpan.FromMinutes(downMinutes);

                this.LoginViewModel = loginViewModel;
                // The login view model gets this instance as its application host. Its property
                // changes then drive telemetry, the super-admin flag and the customer refresh in
                // LoginViewModel_PropertyChanged.
                LoginViewModel.ApplicationHost = this;
                LoginViewModel.PropertyChanged += LoginViewModel_PropertyChanged;
                deploymentManager = deploymentTechniqueManager;
                // A shutdown request from the deployment manager forces Exit, so no
                // scan-in-progress prompt appears.
                deploymentManager.ApplicationShutdownRequired += DeploymentManager_ApplicationShutdownRequired;

                TasksModel = tasksViewModel;
                // The probing manager takes the shared token, so cancelling CancelSource in
                // PrepForClose also stops probing.
                probingManager = new ProbingTechniqueManager(deploymentManager.ProbedPorts, this.nebulaCommunication, CancelSource.Token);
                adService = new ActiveDirectoryService(new ADScan.Business.ActiveDirectoryScanner());
                EndpointsModel = new EndpointsViewModel(this.LoginViewModel, this.messageBox, TasksModel, this, dispatcher, dialogHost, this, adService, CancelSource.Token);
                DiscoveryModel = new DiscoveryViewModel(this, dialogHost);
                AboutModel = new AboutViewModel(deploymentManager);
                ADViewModel = new ActiveDirectoryViewModel(adService,
                                                           dispatcher,
                                                           this,
                                                           dialogHost,
                                                           this.nebulaCommunication,
                                                           this,
                                                           this,
                                                           this.messageBox,
                                                           CancelSource.Token);
                HomeViewModel = new HomePanelViewModel(this);
                siriusUpdater = new SiriusUpdater(this.nebulaCommunication,
                                                 this.messageBox,
                                                 this,
                                                 this,
                                                 CancelSource);
                siriusUpdater.CleanUp();
                UpgradeModel = new UpgradeViewModel(this.nebulaCommunication, this.messageBox, CancelSource.Token, loginViewModel, this, this, this, this.dialogHost);
                SitesViewModel = new SitesViewModel(this.oneViewService, this.LoginViewModel, nebulaCommunication, this);
                // Captures the scheduler of the thread running the constructor.
                // FromCurrentSynchronizationContext throws when that thread has no synchronization
                // context, and the catch below then treats it as a fatal load error.
                viewModelTaskSchduler = TaskScheduler.FromCurrentSynchronizationContext();

                // The keyboard search commands run through the dispatcher and forward to the
                // Active Directory view model.
                KeySearchNextCommand = new ActionCommand { Action = ADViewModel.ExecuteNextSearch, Dispatcher = dispatcher };
                KeySearchPrevCommand = new ActionCommand { Action = ADViewModel.ExecutePrevSearch, Dispatcher = dispatcher };

                MenuItems = new ObservableCollection<MenuItemViewModel>();

                // Home starts disabled because the first screen is Home; ChangeScreen keeps the
                // current screen's item disabled in the same way. The Active Directory, Scan
                // Network and Upgrade items start hidden.
                homeMenuItem = new MenuItemViewModel() { Text = "Home", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Home, IsEnabled = false, IsVisible = true };
                MenuItems.Add(homeMenuItem);

                adMenuItem = new MenuItemViewModel() { Text = "Active Directory Import", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.ActiveDirectory, IsEnabled = true, IsVisible = false };
                MenuItems.Add(adMenuItem);

                discoveryMenuItem = new MenuItemViewModel() { Text = "Scan Network", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Discovery, IsEnabled = true, IsVisible = false };
                MenuItems.Add(discoveryMenuItem);

                endpointsMenuItem = new MenuItemViewModel() { Text = "Endpoints", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Endpoints, IsEnabled = true, IsVisible = true };
                MenuItems.Add(endpointsMenuItem);

                tasksMenuItem = new MenuItemViewModel() { Text = "Tasks", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Tasks, IsEnabled = true, IsVisible = true };
                MenuItems.Add(tasksMenuItem);

                settingsMenuItem = new MenuItemViewModel() { Text = "Settings", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Settings, IsEnabled = true, IsVisible = true };

                upgradeMenuItem = new MenuItemViewModel() { Text = "Upgrade!", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.Upgrade, IsEnabled = true, IsVisible = false };
                MenuItems.Add(upgradeMenuItem);

                aboutMenuItem = new MenuItemViewModel() { Text = "About", Command = new ActionWithParam<CurrentScreenEnum>(ChangeScreen), Parameter = CurrentScreenEnum.About, IsEnabled = true, IsVisible = true };
                MenuItems.Add(aboutMenuItem);
            }
            catch (Exception ex)
            {
                // Checks the constructor argument, because a failure can happen before anything
                // else is usable.
                if (messageBox != null)
                {
                    messageBox.Alert("A fatal error occurred while loading and the program needs to shut down." + Environment.NewLine + Environment.NewLine + ex.Message, "Error Loading");
                }
                Logger.Fatal($"An error occured while loading the ViewModel - {ex}");
                // This non-forced Exit goes through CanShutDown, so a confirmation can appear if
                // probing is reported as active.
                Exit();
            }
        }

        /// <summary>
        /// Reacts to login state changes. Telemetry is sent on every change of either
        /// authentication flag, whether the user signs in or out.
        /// </summary>
        private void LoginViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LoginViewModel.IsAuthenticated))
            {
                SendStartupTelemetry();

                if (LoginViewModel.IsAuthenticated)
                {
                    // The super-admin flag is updated only on sign-in; on sign-out it keeps its
                    // last value.
                    HomeViewModel.IsSuperAdmin = LoginViewModel.Role == UserRoles.SuperAdmin;
                }
            }
            if (e.PropertyName == nameof(LoginViewModel.IsOneViewAuthenticated))
            {
                SendStartupTelemetry();

                // Customers are refreshed only when OneView sign-in is in use and the OneView flag
                // has just become true.
                if (LoginViewModel.IsOneViewSignIn && LoginViewModel.IsOneViewAuthenticated)
                {
                    SitesViewModel.RefreshCustomers();
                }
            }
        }

        private void DeploymentManager_ApplicationShutdownRequired(object sender, EventArgs e)
        {
            this.Exit(true);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shows the agreement only until it has been accepted once, since acceptance is saved in
        /// user settings.
        /// </summary>
        public void ShowAgreement()
        {
            if (!Settings.Default.Agreed)
            {
                var agreement = new Agreement { DataContext = new DialogViewModelBase() };
                // GetValueOrDefault treats a null dialog result, such as a dialog closed without a
                // choice, as declining. Declining forces an exit with no scan prompt.
                if (dialogHost.ShowDialog(agreement).GetValueOrDefault())
                {
                    Settings.Default.Agreed = true;
                    Settings.Default.Save();
                }
                else
                {
                    Exit(true);
                }
            }
        }

        /// <summary>
        /// Switches the visible screen and updates the menu so the item for the current screen is
        /// disabled.
        /// </summary>
        public void ChangeScreen(CurrentScreenEnum newScreen)
        {
            CurrentScreen = newScreen;
            foreach (var item in this.MenuItems)
            {
                // Items without a screen parameter are left as they are.
                if (item.Parameter == null)
                    continue;

                // For example, switching to Tasks disables the Tasks item and enables every other
                // item that has a parameter.
                item.IsEnabled = !((CurrentScreenEnum)item.Parameter == CurrentScreen);
            }
            if (CurrentScreen == CurrentScreenEnum.ActiveDirectory)
            {
                ADViewModel.IsActiveView = true;
                // Initialize runs every time the Active Directory screen is entered, not only the
                // first time.
                ADViewModel.Initialize();
            }
            else
            {
                ADViewModel.IsActiveView = false;
            }
        }

        public void WMIOnly()
        {
            // Also reachable from the -wmionly command-line switch.
            deploymentManager.WMIOnly = true;
        }

        /// <summary>
        /// Shuts the application down
        /// </summary>
        private void Exit()
        {
            Exit(false);
        }

        /// <summary>
        /// Shuts the application down
        /// </summary>
        public void Exit(bool force = false)
        {
            // A forced exit skips CanShutDown, so no confirmation is shown.
            if (force || CanShutDown())
            {
                // Cancellation, updater disposal and scheduling of the cleanup batch happen before
                // Shutdown, while the process is still running.
                PrepForClose(cleanUpdater: true);

                // Shutdown is run through the dispatcher so that Exit can be called from any
                // thread.
                this.dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
        }

        /// <summary>
        /// Returns true if the application can exit (prompts the user if it can't).
        /// </summary>
        public bool CanShutDown()
        {
            var running = false;
            lock (runningTasksSync)
            {
                // A tracked task counts as running only if it is not cancelled, completed or
                // faulted. This also covers tasks whose removal continuation has not run yet.
                running = runningTasks.Any(t => !t.IsCanceled && !t.IsCompleted && !t.IsFaulted);
            }
            // The user is asked only when a tracked task is unfinished or the manager reports
            // probing. OK allows the shutdown; Cancel returns false. With nothing running, no
            // prompt appears.
            if ((running || (probingManager != null && probingManager.IsProbing)) && !messageBox.OKCancel("Scanning in progress, are you sure you would like to shutdown?", "Confirmation"))
            {
                Logger.Debug("CanShutdown - false");
                return false;
            }
            Logger.Debug("CanShutdown - true");
            return true;
        }

        /// <summary>
        /// Probes one or more IP ranges chosen in a dialog.
        /// </summary>
        public void IPRange(NetworkCredViewModel networkCredentials)
        {
            if (!PrepForProbing())
                return;

            if (networkCredentials != null)
            {
                // Credentials turn software detection on. Without them the existing detection
                // setting is left unchanged, not turned off.
                probingManager.SetSoftwareDetection(true, networkCredentials.Credentials);
            }

            var viewModel = new IPAddressesViewModel(this.messageBox);
            IPAddresses dialog = new IPAddresses(viewModel);
            if (dialogHost.ShowDialog(dialog).GetValueOrDefault())
            {
                EndpointsModel.ExcludeAD();
                // Each range source from the dialog starts its own probe task.
                foreach (ISource source in viewModel.Sources)
                {
                    StartProbe(source);
                }
                // This is computed before ChangeScreen, so it reflects the screen the user started
                // from. The group column shows only when the scan began on the Upgrade screen.
                EndpointsModel.MachinesModel.IsGroupColumnVisible = CurrentScreen == CurrentScreenEnum.Upgrade;
                ChangeScreen(CurrentScreenEnum.Endpoints);
            }
        }

        /// <summary>
        /// Enumerates computers from Active Directory and probes them.
        /// </summary>
        public void ActiveDirectory(NetworkCredViewModel networkCredentials)
        {
            if (!PrepForProbing())
                return;

            adCancelToken = new CancellationToken();
            // A new source is created on every call and replaces the field that the cancel paths
            // use.
            activeDirectorySource = new ActiveDirectorySource(adCancelToken, adService);

            // Credentials are set in three places: software detection, the AD source and the AD
            // service.
            if (networkCredentials != null)
            {
                probingManager.SetSoftwareDetection(true, networkCredentials.Credentials);
                (activeDirectorySource as ActiveDirectorySource).CredentialsToUse = networkCredentials.Credentials;
                (adService as ActiveDirectoryService).NetworkCredentialsToUse = networkCredentials.Credentials;
            }
            else
            {
                (adService as ActiveDirectoryService).NetworkCredentialsToUse = null;
            }

            // This is the only probe path that calls IncludeAD; the others call ExcludeAD.
            EndpointsModel.IncludeAD();
            // prep is false because PrepForProbing has already run above.
            Probe(activeDirectorySource, false);
        }

        /// <summary>
        /// Probes a list of AD computers that was already selected. The deploy map, keyed by
        /// string, goes into the source with them.
        /// </summary>
        public void ADImport(IEnumerable<ADComputer> adComputers, Dictionary<string, NebulaGroup> deployMap)
        {
            if (!PrepForProbing())
                return;

            adImportCancelToken = new CancellationToken();
            adImportSource = new ADImportSource(adImportCancelToken, adComputers, deployMap);
            EndpointsModel.ExcludeAD();
            Probe(adImportSource, false);
        }

        /// <summary>
        /// Callers that already ran PrepForProbing pass prep as false, so the endpoint list is not
        /// cleared a second time.
        /// </summary>
        public void Probe(ISource source, bool prep = true)
        {
            if (prep && !PrepForProbing())
                return;

            StartProbe(source);
            // The group column shows when the probe started from either the Upgrade or the Active
            // Directory screen.
            EndpointsModel.MachinesModel.IsGroupColumnVisible = CurrentScreen == CurrentScreenEnum.Upgrade || CurrentScreen == CurrentScreenEnum.ActiveDirectory;
            ChangeScreen(CurrentScreenEnum.Endpoints);
        }

        /// <summary>
        /// Starts probing a source and tracks the resulting task until it finishes.
        /// </summary>
        private void StartProbe(ISource source)
        {
            var task = probingManager.BeginProbing(source, MachineFound);
            lock (runningTasksSync)
            {
                runningTasks.Add(task);
            }
            // The continuation runs whatever the outcome (completed, faulted or cancelled), so the
            // list does not keep finished tasks.
            task.ContinueWith((tk) =>
            {
                lock (runningTasksSync)
                {
                    runningTasks.Remove(tk);
                }
            });
        }

        /// <summary>
        /// Shared first step of the interactive probe paths.
        /// </summary>
        private bool PrepForProbing()
        {
            // Extraction happens at most once per process, before the first probe.
            LoadMBRemoteFiles();

            // When EndpointsModel.Clear returns false, the caller stops before creating any
            // source.
            if (!EndpointsModel.Clear())
                return false;

            return true;
        }

        /// <summary>
        /// Imports a list of eps from file that the user selects
        /// </summary>
        public void ImportFile(NetworkCredViewModel networkCredentials)
        {
            if (!PrepForProbing())
                return;

            if (networkCredentials != null)
            {
                probingManager.SetSoftwareDetection(true, networkCredentials.Credentials);
            }

            // The filter offers plain endpoint lists and Nmap XML output. The file's contents, not
            // the chosen filter, decide how it is read.
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "Endpoint List|*.txt|Nmap File|*.xml";
            if (openFile.ShowDialog().GetValueOrDefault())
            {
                EndpointsModel.ExcludeAD();
                ISource source = null;
                using (var sr = new StreamReader(File.OpenRead(openFile.FileName)))
                {
                    var line = sr.ReadLine();
                    if (line != null && line.Trim().StartsWith("<"))
                    {
                        source = new NMapFileSource(openFile.FileName);
                    }
                }
                if (source == null)
                {
                    source = new FileSource(openFile.FileName);
                }
                // prep is false because PrepForProbing already ran at the top of this method.
                this.Probe(source, false);
            }
        }

        /// <summary>
        /// Clears out the list of computers and results
        /// </summary>
        public void Clear()
        {
            // Nothing happens unless the user confirms.
            bool ok = messageBox.YesNo($"Are you sure you want to cancel the current scan and clear the results?{Environment.NewLine}{Environment.NewLine}For large scans this could take a few moments.", "Confirmation");
            if (!ok)
                return;

            IsBusy = true;

            // The cancellation runs on a pool thread. The continuation switches to the Discovery
            // screen whatever the background task's outcome.
            Task.Run(() =>
            {
                try
                {
                    // The Active Directory enumeration is cancelled first, then the probing
                    // manager's probes are cleared.
                    if (activeDirectorySource != null)
                    {
                        (activeDirectorySource as ActiveDirectorySource).Cancel();
                    }
                    probingManager.ClearProbes();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error cancelling machines", ex);
                }
                finally
                {
                    // IsBusy is cleared before the machine list is emptied, so the busy indicator
                    // drops while that clear is still running.
                    IsBusy = false;
                }
                // This call is outside the try block, so an exception here faults the task; the
                // continuation still runs because it has no continuation options.
                EndpointsModel.MachinesModel.Clear();
            }).ContinueWith(task => this.ChangeScreen(CurrentScreenEnum.Discovery));
        }
        /// <summary>
        /// Unlike Clear, this keeps the found machines and marks each one cancelled. An alert is
        /// shown once the background work ends, whatever its outcome.
        /// </summary>
        public void Cancel()
        {
            bool ok = messageBox.YesNo($"Are you sure you want to cancel the current scan?{Environment.NewLine}{Environment.NewLine}For large scans this could take a few moments.", "Confirmation");
            if (!ok)
                return;

            IsBusy = true;
            Task.Run(() =>
            {
                try
                {
                    if (activeDirectorySource != null)
                    {
                        (activeDirectorySource as ActiveDirectorySource).Cancel();
                    }
                    probingManager.ClearProbes();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error cancelling machines", ex);
                }
                finally
                {
                    IsBusy = false;
                }

                // Machines that are already cancelled are skipped.
                EndpointMachineViewModel[] remaining = EndpointsModel.MachinesModel.Machines.Where(w => !w.IsCancelled).ToArray();

                // The list is queried again after each pass, so machines added during a pass are
                // also cancelled. For example, three machines are marked, one more arrives, and a
                // second pass marks that one before the loop ends.
                do
                {
                    Logger.Info($"Cancelling {remaining.Count()} machine operations");
                    foreach (var computer in remaining)
                    {
                        computer.IsCancelled = true;
                    }

                    remaining = EndpointsModel.MachinesModel.Machines.Where(w => !w.IsCancelled).ToArray();
                } while (remaining.Any());

            }).ContinueWith(task => this.messageBox.Alert("Current scan has cancelled", string.Empty));
        }

        /// <summary>
        /// Cancels the current scanning operation and starts a new one
        /// </summary>
        public void Refresh()
        {
            // Asks first, then cancels the Active Directory enumeration and requeues every listed
            // machine, without clearing the list.
            bool ok = messageBox.YesNo($"Are you sure you want to cancel the current scan and restart it?{Environment.NewLine}{Environment.NewLine}For large scans this could take a few moments.", "Confirmation");
            if (!ok)
                return;

            IsBusy = true;
            Task.Run(() =>
            {
                try
                {

                    if (activeDirectorySource != null)
                    {
                        (activeDirectorySource as ActiveDirectorySource).Cancel();
                    }

                    // Cancelled flags are reset before requeueing so that previously cancelled
                    // machines are probed again.
                    foreach (var computer in EndpointsModel.MachinesModel.Machines)
                    {
                        computer.IsCancelled = false;
                    }

                    // Every listed machine's target goes back to the probing manager. The Active
                    // Directory source is cancelled above and is not restarted here.
                    var finish = probingManager.RequeueMachines(this.EndpointsModel.MachinesModel.Machines.Select(em => em.Machine));
                    // Waiting inside the background task keeps IsBusy true until the requeue has
                    // finished.
                    finish.Wait();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error requeueing machines", ex);
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Callback to report a remote machine found
        /// </summary>
        public void MachineFound(ITargetMachine machine)
        {
            // The callback can arrive on a probing thread. Invoke runs the add on the dispatcher
            // and blocks the probing thread until it completes, so EndpointsModel is only changed
            // on the UI thread.
            this.dispatcher.Invoke(() =>
            {
                EndpointsModel.AddMachine(machine);
            });
        }

        /// <summary>
        /// Collects switches into a CommandLineAction, applies a few of them immediately, and then
        /// either pre-fills the login or runs a full unattended action.
        /// </summary>
        public void ProcessCommandLineArgs(string[] args)
        {
            // Null or empty arguments leave everything unchanged.
            if (args == null || !args.Any())
                return;

            // The updater receives the full argument array.
            siriusUpdater.CommandlineArgs = args;
            var commandLineAction = new CommandLineAction();

            // When a switch appears more than once, the later value overwrites the earlier one.
            foreach (string arg in args)
            {
                string value = string.Empty;

                // TryGetArgValue matches by prefix, so the order of checks matters: -proxyuser is
                // tested before -proxyuse because "-proxyuser=x" also starts with "-proxyuse".
                if (TryGetArgValue("-action", "=", arg, out value))
                {
                    // Any value other than "uninstall", including an empty one, selects Install.
                    if (value.Equals("uninstall", StringComparison.InvariantCultureIgnoreCase))
                        commandLineAction.Uninstall = true;
                    else
                        commandLineAction.Install = true;
                }
                else if (TryGetArgValue("-file", "=", arg, out value))
                {
                    if (value != null)
                    {
                        // Double quotes are removed from anywhere in the value, not only from its
                        // ends.
                        value = value.Replace("\"", "");
                    }

                    commandLineAction.InputFilePath = value;
                }
                else if (TryGetArgValue("-nebulauri", "=", arg, out value))
                {
                    commandLineAction.NebulaUri = value;
                }
                else if (TryGetArgValue("-user", "=", arg, out value))
                {
                    commandLineAction.NebulaUser = value;
                }
                else if (TryGetArgValue("-pwd", "=", arg, out value))
                {
                    // The value is copied one character at a time into a new SecureString; an
                    // empty value gives an empty SecureString rather than null.
                    commandLineAction.NebulaPassword = new SecureString();
                    foreach (char c in value.ToCharArray())
                    {
                        commandLineAction.NebulaPassword.AppendChar(c);
                    }
                }
                else if (TryGetArgValue("-oneviewuri", "=", arg, out value))
                {
                    commandLineAction.OneViewUri = value;
                }
                else if (TryGetArgValue("-targetuser", "=", arg, out value))
                {
                    commandLineAction.TargetUser = value;
                }
                else if (TryGetArgValue("-targetpwd", "=", arg, out value))
                {
                    commandLineAction.TargetPassword = new SecureString();
                    foreach (char c in value.ToCharArray())
                    {
                        commandLineAction.TargetPassword.AppendChar(c);
                    }
                }
                else if (TryGetArgValue("-computers", "=", arg, out value))
                {
                    commandLineAction.ComputerList = value;
                }
                else if (TryGetArgValue("-results", "=", arg, out value))
                {
                    if (value != null)
                    {
                        value = value.Replace("\"", "");
                    }

                    commandLineAction.ResultsOutputPath = value;
                }
                else if (TryGetArgValue("-wmionly", "=", arg, out value))
                {
                    // The switch's value is ignored; its presence alone turns on WMI-only
                    // deployment.
                    WMIOnly();
                }
                else if (TryGetArgValue("-proxyurl", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info($"CLI ProxyURL {value}");
                    commandLineAction.ProxyUrl = value;
                }
                else if (TryGetArgValue("-proxyport", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info($"CLI ProxyPort {value}");
                    commandLineAction.ProxyPort = value;
                }
                else if (TryGetArgValue("-proxyuser", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info($"CLI ProxyUser {value}");
                    commandLineAction.ProxyUser = value;
                }
                else if (TryGetArgValue("-proxypassword", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info("CLI ProxyPassword set");
                    commandLineAction.ProxyPassword = new SecureString();
                    foreach (char c in value.ToCharArray())
                    {
                        commandLineAction.ProxyPassword.AppendChar(c);
                    }
                }
                else if (TryGetArgValue("-proxybypass", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info($"CLI Proxybypass {value}");
                    // Only "true" or "yes" (case-insensitive) or exactly "1" enable bypass. Any
                    // other text, including an empty value, disables it.
                    if (value.Equals("true", StringComparison.InvariantCultureIgnoreCase) || value.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || value.Equals("1"))
                        commandLineAction.ProxyBypassOnLocal = true;
                    else
                        commandLineAction.ProxyBypassOnLocal = false;
                }
                else if (TryGetArgValue("-proxyuse", "=", arg, out value))
                {
                    //for dev logging
                    Logger.Info($"CLI Proxyuse {value}");
                    // Uses the same accepted values as -proxybypass.
                    if (value.Equals("true", StringComparison.InvariantCultureIgnoreCase) || value.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || value.Equals("1"))
                        commandLineAction.UseProxy = true;
                    else
                        commandLineAction.UseProxy = false;
                }
                else if (TryGetArgValue("-siriuschannel", "=", arg, out value))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The channel is checked in lower case but stored exactly as typed. An
                        // invalid channel is only logged, and the updater keeps its current
                        // channel.
                        if (siriusUpdater.ValidChannels.Contains(value.ToLower()))
                        {
                            siriusUpdater.Channel = value;
                        }
                        else
                        {
                            Logger.Error($"\"{value}\" is not valid for siriuschannel");
                        }
                    }
                }
                else if (TryGetArgValue("-help", "", arg, out _) || TryGetArgValue("-?", "", arg, out _))
                {
                    // Help ends processing. The exit is not forced, and the return skips the
                    // remaining arguments and any command-line action.
                    messageBox.OwnerlessAlert(ShowCommandLineHelp(), "Command Line Arguments");
                    Exit();
                    return;
                }
                else if (TryGetArgValue("-enableUpgrade", string.Empty, arg, out _))
                {
                    if (upgradeMenuItem != null)
                    {
                        shouldShowUpgrade = true;
                    }
                }
                else if (TryGetArgValue("-telemetryUrl", "=", arg, out value))
                {
                    telemetryUrl = value;
                }
                else if (TryGetArgValue("-telemetryUseProxy", string.Empty, arg, out _))
                {
                    telemetryUseProxy = true;
                }
                else if (TryGetArgValue("-directorydetect", "=", arg, out value))
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case. Any other text,
                    // including the empty value from a switch with no "=", throws FormatException,
                    // and this method does not catch it.
                    probingManager.DirectoryDetect = Convert.ToBoolean(value);
                }
                else if (TryGetArgValue("-macdetect", "=", arg, out value))
                {
                    probingManager.MacDetect = Convert.ToBoolean(value);
                }
                else if (TryGetArgValue("-registrydetect", "=", arg, out value))
                {
                    probingManager.RemoteRegistryDetect = Convert.ToBoolean(value);
                }
                else if (TryGetArgValue("-scmdetect", "=", arg, out value))
                {
                    probingManager.SCMDetect = Convert.ToBoolean(value);
                }
                else if (TryGetArgValue("-wmidetect", "=", arg, out value))
                {
                    probingManager.WMIDetect = Convert.ToBoolean(value);
                }
            }

            // The OneView URI is applied whether or not any other switches were given.
            if (!string.IsNullOrWhiteSpace(commandLineAction.OneViewUri))
            {
                Logger.Info("Populating OneViewService with OneView Uri");
                oneViewService.BaseUri = commandLineAction.OneViewUri;
            }

            // When only the Nebula URI was given, it just pre-fills the login screen. Otherwise,
            // any specified switch triggers the full unattended run.
            if (commandLineAction.OnlyNebulaUriSpecified)
            {
                Logger.Info("Populating LoginViewModel with Nebula Uri");
                LoginViewModel.NebulaUri = string.IsNullOrEmpty(commandLineAction.NebulaUri) ? LoginViewModel.NebulaUri : commandLineAction.NebulaUri;
            }
            else if (commandLineAction.AreAnySpecified)
            {
                RunCommandLineAction(commandLineAction);
            }
        }

        /// <summary>
        /// Builds the usage text shown for -help or -?, one switch per entry with an indented
        /// description.
        /// </summary>
        private string ShowCommandLineHelp()
        {
            var msg = new StringBuilder();
            msg.AppendLine("Usage: EndpointAgentDeploymentTool -<switch>=<value>" + Environment.NewLine);

            msg.AppendLine();
            msg.AppendLine("-action" + Environment.NewLine + "\t\"uninstall\" will remove the agent from the end point." + Environment.NewLine + "\t\"install\" will install the agent on the end point");
            msg.AppendLine("-file" + Environment.NewLine + "\tthe path to the source file for probing");
            msg.AppendLine("-nebulauri" + Environment.NewLine + "\tUrl to the nebula server");
            msg.AppendLine("-user" + Environment.NewLine + "\tThe user name to log into the nebula server");
            msg.AppendLine("-pwd" + Environment.NewLine + "\tThe password to log into the nebula server");
            msg.AppendLine("-oneviewuri" + Environment.NewLine + "\tUrl to the OneView server");
            msg.AppendLine("-targetuser" + Environment.NewLine + "\tThe user name used to install and/or uninstall on the end point");
            msg.AppendLine("-targetpwd" + Environment.NewLine + "\tThe password used to install and/or uninstall on the end point");
            msg.AppendLine("-computers" + Environment.NewLine + "\tThe list of computers to probe");
            msg.AppendLine("-results" + Environment.NewLine + "\tThe path where the results should be written");
            msg.AppendLine("-wmionly" + Environment.NewLine + "\tUses WMI only and no other deployment or probing methods");
            msg.AppendLine("-proxyuse" + Environment.NewLine + "\t\"yes\", \"true\", or \"1\" to use communicate via proxy with the supplied settings");
            msg.AppendLine("-proxyurl" + Environment.NewLine + "\tThe url to the proxy server");
            msg.AppendLine("-proxyport" + Environment.NewLine + "\tSpecifies the port to use on the proxy server");
            msg.AppendLine("-proxyuser" + Environment.NewLine + "\tThe user name used to authenticate on the proxy server");
            msg.AppendLine("-proxypassword" + Environment.NewLine + "\tThe password used to authenticate on the proxy server");
            msg.AppendLine("-proxyssl" + Environment.NewLine + "\t\"yes\", \"true\", or \"1\" to use SSL for the proxy");
            msg.AppendLine("-proxybypass" + Environment.NewLine + "\t\"yes\", \"true\", or \"1\" to ignore proxy settings on local network");
            msg.AppendLine("-tokens" + Environment.NewLine + "\tToken to use for authentication on Nebula");
            msg.AppendLine("-siriuschannel" + Environment.NewLine + "\tThe channel to use to update sirius");
            msg.AppendLine("-loglevel" + Environment.NewLine + "\t\"info\", \"debug\", \"warn\", or \"error\" to change log file threshold");

            return msg.ToString();
        }

        /// <summary>
        /// Runs an unattended install or uninstall. It validates the source, action and Nebula
        /// credentials on the calling thread, then does the login, probe and deploy work on a pool
        /// thread.
        /// </summary>
        private void RunCommandLineAction(CommandLineAction commandLineAction)
        {
            // Proxy values are copied and applied before the login so that authentication goes
            // through the configured proxy.
            LoginViewModel.UseProxy = commandLineAction.UseProxy;
            LoginViewModel.ProxyPassword = commandLineAction.ProxyPassword;
            LoginViewModel.ProxyUser = commandLineAction.ProxyUser;
            LoginViewModel.ProxyUrl = commandLineAction.ProxyUrl;
            LoginViewModel.ProxyPort = commandLineAction.ProxyPort;
            LoginViewModel.ProxyBypassOnLocal = commandLineAction.ProxyBypassOnLocal;
            LoginViewModel.ApplyProxySettings();
            // This calls LoadMBRemoteFiles directly instead of PrepForProbing, so the endpoint
            // list is not cleared and no prompt appears.
            LoadMBRemoteFiles();

            Logger.DebugFormat("Enter RunCommandLineAction with command: {0}", commandLineAction.ToDiagnosticString());

            ISource source = null;
            // -computers takes precedence over -file. A file path is used only if the file exists;
            // otherwise the usage alert below is shown.
            if (!string.IsNullOrEmpty(commandLineAction.ComputerList))
            {
                Logger.Info("Loading computer list from command line");
                source = new StringDelimitedSource(commandLineAction.ComputerList);
            }
            else if (!string.IsNullOrEmpty(commandLineAction.InputFilePath) && File.Exists(commandLineAction.InputFilePath))
            {
                Logger.Info("Loading computer list from file");
                source = new FileSource(commandLineAction.InputFilePath);
            }

            if (source == null)
            {
                Logger.Error("No Command line source provided");
                messageBox.Alert("Either -computers or -file is required.", "Usage");
                return;
            }

            Func<NetworkCredViewModel, IEnumerable<EndpointMachineViewModel>, Task> action = null;
            // Install is checked first, so if both flags were set by repeated -action switches,
            // install wins.
            if (commandLineAction.Install)
            {
                Logger.Info("Installation indicated, set action");
                action = TasksModel.Deploy;
            }
            else if (commandLineAction.Uninstall)
            {
                Logger.Info("Uninstallation indicated, set action");
                action = TasksModel.Uninstall;
            }

            if (action == null)
            {
                Logger.Error("Missing commandline action");
                messageBox.Alert("Missing action (-action=install or -action=uninstall)", "Usage");
                return;
            }

            Logger.Info("Populating LoginViewModel with Nebula credentials");
            // The URI and user fall back to the values already on the login view model. The
            // password is always replaced, so a missing -pwd leaves it null and fails the check
            // below.
            LoginViewModel.NebulaUri = string.IsNullOrEmpty(commandLineAction.NebulaUri) ? LoginViewModel.NebulaUri : commandLineAction.NebulaUri;
            LoginViewModel.User = string.IsNullOrEmpty(commandLineAction.NebulaUser) ? LoginViewModel.User : commandLineAction.NebulaUser;
            LoginViewModel.Password = commandLineAction.NebulaPassword;
            if (!string.IsNullOrWhiteSpace(LoginViewModel.NebulaUri) && !string.IsNullOrWhiteSpace(LoginViewModel.User) && LoginViewModel.Password != null)
            {
                // The task is not awaited; failures are caught and reported inside it.
                Task cliActionTask = Task.Run(() =>
                {
                    Logger.Info("Started commandline actions");
                    try
                    {
                        Logger.Info("Begin authentication in Nebula");
                        var loginTask = LoginViewModel.ExecuteLoginCommand();
                        // A login that failed or did not authenticate ends the run through the
                        // catch below.
                        loginTask.Wait();
                        if (!LoginViewModel.IsAuthenticated)
                        {
                            throw new InvalidOperationException($"Authentication failed: {LoginViewModel.AuthError}");
                        }
                        Logger.Info("Authentication successful");

                        Logger.Info("Load computer list into tool and probe");
                        this.ChangeScreen(CurrentScreenEnum.Endpoints);
                        var probeTask = probingManager.BeginProbing(source, MachineFound);
                        probeTask.Wait();
                        // Polls every 500 ms until probing has stopped and the deployment manager
                        // is ready, or until cancellation is requested. WaitOne returns early once
                        // the token is cancelled.
                        while ((probingManager.IsProbing || !deploymentManager.IsReady) && !CancelSource.IsCancellationRequested)
                        {
                            CancelSource.Token.WaitHandle.WaitOne(500);
                        }

                        // select all the found machines
                        foreach (var machine in EndpointsModel.MachinesModel.Machines)
                        {
                            // Every found machine is selected so that the action below covers all
                            // of them.
                            machine.IsSelected = true;
                        }

                        Logger.Info($"Begin action with specified credentials for: {commandLineAction.TargetUser}");
                        this.ChangeScreen(CurrentScreenEnum.Tasks);
                        Logger.Info("Starting");
                        // The output path and the completion handler are set before the action
                        // starts, so the completion event cannot be missed.
                        resultsOutput = commandLineAction.ResultsOutputPath;
                        TasksModel.AllBatchesCompleted += TasksModel_AllTasksCompeted;
                        // The action runs on the dispatcher and its returned task is not awaited;
                        // completion is reported through AllBatchesCompleted.
                        dispatcher.Invoke(() => action(new NetworkCredViewModel { Password = commandLineAction.TargetPassword, Username = commandLineAction.TargetUser }, EndpointsModel.CurrentlySelectedMachines));
                        Logger.Info("Task started");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error performing commandline actions {ex}");
                        messageBox.Alert("Could not perform command line operation", GlobalStrings.Warning);
                    }
                    Logger.Info("Finished commandline actions");
                });
            }
            else
            {
                Logger.Error("Missing commandline nebula information");
                messageBox.Alert("-nebulauri, -user, -pwd are all required", "Usage");
            }
        }

        /// <summary>
        /// Ends a command-line run once every batch has completed.
        /// </summary>
        private void TasksModel_AllTasksCompeted(object sender, EventArgs e)
        {
            // Exit happens only when the export succeeds; if it fails, the application stays open.
            if (this.EndpointsModel.Export(resultsOutput))
            {
                Logger.Info("All tasks complete");
                // Pauses five seconds on the event's thread before exiting.
                Thread.Sleep(5000);

                // This exit is not forced, so CanShutDown can still ask if probing is reported as
                // active.
                dispatcher.Invoke(() => this.Exit());
            }
        }

        /// <summary>
        /// Matches a switch by case-insensitive prefix and returns the text after the first
        /// delimiter. A match with no value gives an empty string, so value is never null.
        /// </summary>
        private bool TryGetArgValue(string argName, string delimiter, string argument, out string value)
        {
            if (!argument.ToLower().StartsWith(argName.ToLower()))
            {
                value = string.Empty;
                return false;
            }

            // Splits into at most two pieces, so later delimiters stay in the value. For example,
            // "-File=C:\a=b.txt" gives "C:\a=b.txt". RemoveEmptyEntries makes "-file=" give a
            // single piece, and the value is then empty.
            var pieces = argument.Split(new[] { delimiter }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length > 1)
            {
                value = pieces[1];
            }
            else
            {
                value = string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Prepares for shutdown. The cancellation and cleanup steps run only the first time;
        /// telemetry disposal is attempted on every call.
        /// </summary>
        public void PrepForClose(bool cleanUpdater)
        {
            try
            {
                // Once the source has been cancelled, later calls skip the cancel, the updater
                // disposal and the file cleanup.
                if (!CancelSource.IsCancellationRequested)
                {
                    Logger.Debug("PrepForClose - Cancelling");
                    CancelSource.Cancel();
                    // A short pause follows the cancel before the updater is disposed and the
                    // cleanup batch is written.
                    Thread.Sleep(200);
                    if (cleanUpdater)
                    {
                        siriusUpdater.Dispose();
                    }
                    // The cleanup batch is scheduled only if extraction was attempted in this run.
                    UnloadFiles(mbRemoteLoaded, "MBDDBin", "cleanupMbremote.bat");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Telemetry is disposed even when an earlier step threw, and it is set to null
                // even if Dispose throws.
                if (telemetryController != null)
                {
                    try
                    {
                        telemetryController.Dispose();
                    }
                    finally
                    {
                        telemetryController = null;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts every embedded resource whose name starts with prefix into a hidden folder
        /// under the application directory, then loads the named assembly from there. Failures are
        /// logged and shown to the user, not thrown.
        /// </summary>
        private void EmitFiles(bool deleteExisting, string binariesFolder, string dll, string prefix, string customWarnMessage, ref bool emittedFlag)
        {
            lock (sync)
            {
                string cachedfolder = null;

                try
                {
                    // The folder is resolved against the application base directory, not the
                    // current directory.
                    DirectoryInfo di = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, binariesFolder));

                    if (!di.Exists)
                    {
                        di.Create();
                    }
                    else if (deleteExisting)
                    {
                        // With deleteExisting set, every existing file is removed first; without
                        // it, files are only replaced one by one below.
                        foreach (var file in di.GetFiles())
                        {
                            DrameRex.Business.Common.SafeFileDelete(file.FullName);
                        }
                    }

                    // Refresh re-reads the folder's state after Create so the attribute check
                    // below sees current values.
                    di.Refresh();

                    if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        di.Attributes |= FileAttributes.Hidden;
                    }

                    var assembly = Assembly.GetExecutingAssembly();
                    var assemblyFiles = assembly.GetManifestResourceNames();
                    // Resource names are matched against the prefix case-insensitively.
                    var dependents = assemblyFiles.Where(s => s.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).ToList();

                    foreach (var file in dependents)
                    {
                        using (
                            Stream s =
                                assembly.GetManifestResourceStream(file))
                        {
                            // The prefix is stripped to form the file name. For example, with
                            // prefix "EndpointAgentDeploymentTool.MBRemoteExecFiles.", a resource
                            // named with that prefix plus "a.dll" is written as "a.dll" in the
                            // folder.
                            string filename = file.Substring(prefix.Length);
                            filename = Path.Combine(di.FullName, filename);

                            if (File.Exists(filename))
                            {
                                DrameRex.Business.Common.SafeFileDelete(filename);
                            }

                            using (FileStream outStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                s.CopyTo(outStream);
                            }

                            // SetAttributes replaces the file's attributes with Hidden alone.
                            File.SetAttributes(filename, FileAttributes.Hidden);
                        }
                    }

                    Logger.Info($"Emitted {dll} files");

                    // The current directory is switched to the extraction folder for the load. The
                    // finally block restores it to the application base directory, not to whatever
                    // directory was current before.
                    cachedfolder = AppDomain.CurrentDomain.BaseDirectory;
                    Directory.SetCurrentDirectory(di.FullName);
                    var pathToFile = Path.Combine(di.FullName, dll);
                    Logger.Info(String.Format("Path to file {0}", di));
                    // A file that cannot be loaded raises an exception and goes to the catch block
                    // below.
                    Assembly result = Assembly.LoadFile(pathToFile);
                    if (result != null)
                    {
                        Logger.Info($"Successfully loaded {dll}.");
                    }
                    else
                    {
                        throw new ApplicationException("Could not load " + dll);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error loading {dll}", ex);
                    // The warning uses the WPF MessageBox directly, not the injected IMessageBox.
                    MessageBox.Show((customWarnMessage ?? customWarnMessage + Environment.NewLine) + ex.Message, GlobalStrings.Warning);
                }
                finally
                {
                    if (!String.IsNullOrEmpty(cachedfolder))
                    {
                        Directory.SetCurrentDirectory(cachedfolder);
                    }
                    // The flag is set whether or not extraction succeeded, so a failed extraction
                    // is not retried during this run.
                    emittedFlag = true;
                }
            }
        }

        private void LoadMBRemoteFiles()
        {
            // Extraction is attempted at most once per process.
            if (mbRemoteLoaded) return;

            // Existing files in the folder are deleted before extraction.
            EmitFiles(true, "MBDDBin", GlobalStrings.MBRemoteExec, "EndpointAgentDeploymentTool.MBRemoteExecFiles.", "Error extracting/loading MBRemoteExec. Will default to WMI.", ref mbRemoteLoaded);
        }

        /// <summary>
        /// Writes and starts a hidden batch file that deletes the extraction folder after this
        /// process has had time to exit, then deletes the executable's config file.
        /// </summary>
        private void UnloadFiles(bool isLoaded, string directory, string batchFileName)
        {
            lock (sync)
            {
                // isLoaded is passed by value, so this method never changes the caller's flag.
                if (!isLoaded) return;

                try
                {
                    Logger.Debug("UnloadFiles - Creating batch file " + batchFileName);
                    var cleanupPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, directory);
                    var batchFileContent = new StringBuilder();
                    batchFileContent.AppendLine("Echo off");
                    // The three-second wait gives the tool time to finish shutting down, since
                    // this batch starts just before Shutdown.
                    batchFileContent.AppendLine("timeout /t 3 /nobreak");
                    batchFileContent.AppendLine("cd \"" + AppDomain.CurrentDomain.BaseDirectory + "\"");
                    batchFileContent.AppendLine("if exist \"" + cleanupPath + "\" (");
                    batchFileContent.AppendLine("\trd /S /Q \"" + cleanupPath + "\"");
                    // If the folder survives the first removal, the batch pauses about one second
                    // (two pings to localhost) and tries once more.
                    batchFileContent.AppendLine("\tif exist \"" + cleanupPath + "\" (");
                    batchFileContent.AppendLine("\t\tping -n 2 127.0.0.1 >nul");
                    batchFileContent.AppendLine("\t\trd /S /Q \"" + cleanupPath + "\"");
                    batchFileContent.AppendLine("\t)");
                    batchFileContent.AppendLine(")");
                    // The batch deletes itself last; /A:H is needed because the batch file is
                    // hidden.
                    batchFileContent.AppendLine("del /F /A:H " + batchFileName);
                    var batchFileToBeRun = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, batchFileName);
                    // A batch file left over from an earlier run is removed before the new one is
                    // written.
                    if (File.Exists(batchFileToBeRun))
                    {
                        DrameRex.Business.Common.SafeFileDelete(batchFileToBeRun);
                    }
                    File.WriteAllText(batchFileToBeRun, batchFileContent.ToString());
                    File.SetAttributes(batchFileToBeRun, File.GetAttributes(batchFileToBeRun) | FileAttributes.Hidden);
                    Logger.Debug("UnloadFiles - Calling " + batchFileName);
                    // The batch is not waited for; disposing the Process object only releases its
                    // handle, and the batch keeps running.
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo(batchFileToBeRun);
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                    }
                }
                catch (Exception ex)
                {
                    if (Logger != null)
                    {
                        Logger.Error($"Unable to clean up bin folder: {ex}");
                    }
                }

                // The config file is deleted right away, in this process, whether or not the batch
                // started.
                var pathToExeConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GlobalStrings.ExeConfigFile);
                if (File.Exists(pathToExeConfig))
                {
                    if (!DrameRex.Business.Common.SafeFileDelete(pathToExeConfig) && Logger != null)
                    {
                        Logger.Error("Unable to clean up " + pathToExeConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Returns to site selection, discarding scans and queued tasks.
        /// </summary>
        private void ExecuteChangeSiteCommand()
        {
            // A confirmation appears only when there are machines or unfinished tasks to lose.
            if (EndpointsModel.MachinesModel.Machines.Any() || TasksModel.HasUnfinished)
            {
                if (!messageBox.YesNo($"This will cancel all current scans and queued tasks.{Environment.NewLine}{Environment.NewLine}Are you sure you want to continue?", "Confirmation"))
                    return;
            }

            // Nebula is marked signed out while OneView stays authenticated. Both changes pass
            // through LoginViewModel_PropertyChanged, which may send telemetry and refresh
            // customers.
            LoginViewModel.IsAuthenticated = false;
            LoginViewModel.IsOneViewAuthenticated = true;
            ChangeScreen(CurrentScreenEnum.Home);
            ClearData();
        }

        /// <summary>
        /// The machine list and tasks are cleared synchronously. Probe cancellation then runs on a
        /// pool thread that is not awaited, and no busy flag is set.
        /// </summary>
        private void ClearData()
        {
            EndpointsModel.MachinesModel.Clear();
            TasksModel.CancelAndClearAllTasks();

            Task.Run(() =>
            {
                try
                {
                    if (activeDirectorySource != null)
                    {
                        (activeDirectorySource as ActiveDirectorySource).Cancel();
                    }
                    probingManager.ClearProbes();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error cancelling machines", ex);
                }
            });
        }

        /// <summary>
        /// Resets the identity fields, lowers the role to ReadOnlyUser, clears both authentication
        /// flags, then clears data. Each flag change also goes through
        /// LoginViewModel_PropertyChanged.
        /// </summary>
        public void SignOut()
        {
            LoginViewModel.AccountToken = null;
            LoginViewModel.DisplayName = null;
            LoginViewModel.Role = UserRoles.ReadOnlyUser;
            LoginViewModel.AccountId = null;
            LoginViewModel.IsAuthenticated = false;
            LoginViewModel.IsOneViewAuthenticated = false;
            ClearData();
        }

        // IProbeHost interface
        public void ClearProbes()
        {
            // Forwards to the probing manager for child view models that hold this instance as
            // their probe host.
            probingManager.ClearProbes();
        }

        // IModalHost interface
        public void DismissModal()
        {
            IsModalVisible = false;
        }

        public void ShowModal(InWindowModalDialogViewModel viewModel)
        {
            // The content is assigned before the modal becomes visible, so the view shows the new
            // dialog, not the previous one.
            ModalViewModel = viewModel;
            IsModalVisible = true;
        }

        #region Telemetry
        /// <summary>
        /// Queues one telemetry item with the current UTC time and the Nebula account id, creating
        /// the controller on first use.
        /// </summary>
        public void SendStartupTelemetry()
        {
            Uri clientApi;
            try
            {
                // The client API path is appended by plain string concatenation, so any separator
                // between base and path must come from the settings values.
                var baseUrl = telemetryUrl ?? Settings.Default.TelemetryProdUrl;
                clientApi = new Uri(baseUrl + Settings.Default.TelemetryClientApi);
            }
            catch (Exception ex)
            {
                // An invalid URL is only logged, and nothing is queued.
                Logger.Error($"Invalid url {telemetryUrl} specified, cancelling telemetry", ex);
                return;
            }

            // The controller is built once; the proxy choice and URL are fixed from that first
            // call.
            if (telemetryController == null)
            {
                telemetryController = new NebulaTelemetryController(clientApi, telemetryUseProxy ? LoginViewModel.ProxySettings : null);
            }

            var telemetry = new ClientInfo();
            telemetry.Header.time = DateTime.UtcNow;
            // The null-conditional operator leaves the account id null if the login view model is
            // null.
            telemetry.Nebula.nebula_account_id = LoginViewModel?.AccountId;
            var telemetryItem = new ClientTelemetryItem();
            telemetryItem.Payload = JsonConvert.SerializeObject(telemetry);
            telemetryController.AddItemToQueue(telemetryItem);
            // Start is called after each item is queued.
            telemetryController.Start();
        }
        #endregion

        #endregion

        /// <summary>
        /// A static logger shared by all instances, so it is already available inside the
        /// constructor's catch block.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger("ViewModel");
    }
}
