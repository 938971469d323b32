/*
 * Holds the grid of discovered endpoint machines and the filtered view over it that the UI binds
 * to. Machines is the source list; View wraps it, and ApplyFilters installs one predicate that
 * ANDs the text search, endpoint status and, when shown, AD organizational unit filters, so every
 * count and selection property is computed over visible rows only. Collection and per-item change
 * handlers re-raise those computed properties, and IncludeAD must have run before DomainFilter can
 * open its dialog. RemoveDuplicates folds entries that share a host name, FQDN or IP address and
 * have equal object GUIDs, and Export writes the whole list, filtered or not, to CSV.
 */
using DrameRex.Business;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class MachinesViewModel : NotifyPropertyChangedBase
    {
        private static readonly Common.Logging.ILog Logger =
            Common.Logging.LogManager.GetLogger("MachinesViewModel");
        public ObservableCollection<EndpointMachineViewModel> Machines { get; private set; }

        private ICollectionView view;
        public ICollectionView View {
            get => view;
            set { view = value; FirePropertyChanged(nameof(View)); } }
        /// <summary>
        /// Enumerates the view, so it yields only rows that pass the current filter, in the view's
        /// order; Selected, HasItems, AllChecked and the counts below all read through it.
        /// </summary>
        public IEnumerable<EndpointMachineViewModel> FilteredMachines => View.OfType<EndpointMachineViewModel>();
        public bool Selected => FilteredMachines.Any(m => m.IsSelected);
        public bool HasItems => FilteredMachines.Any();
        public bool AnyMachines => Machines.Any();
        /// <summary>
        /// The Any check makes an empty view report false; without it All would return true on no
        /// rows and CheckAllCommand would uncheck instead of check.
        /// </summary>
        public bool AllChecked => FilteredMachines.All(m => m.IsSelected) && FilteredMachines.Any();

        private ADFilterSelectorViewModel adFilterVm;
        private IActiveDirectoryService adService;
        
        private readonly CancellationToken cancelToken;
        private readonly IMessageBox messageBox;
        private readonly IDialogHost dialogHost;
        private readonly IProbeHost probeHost;
        public ActionCommand RefreshCommand { get; private set; }
        public ActionCommand ClearCommand { get; private set; }
        public ICommand CheckAllCommand { get; private set; }

        public TextSearchViewModel TextSearchViewModel { get; private set; }
        public EndpointStatusFilterViewModel EndpointStatusFilterViewModel { get; private set; }
        public MachineFilterViewModel ADFilter { get; private set; }
        object syncObject = new object();

        /// <summary>
        /// Set by CheckAll for the length of its loop, so a nested call made while IsSelected
        /// values change returns at once.
        /// </summary>
        private bool IsChecking { get; set; }

        /// <summary>
        /// Number of rows visible in the view, not the number of machines; updated only by
        /// View_CollectionChanged under _machineCountLock.
        /// </summary>
        private int _machineCount = 0;
        private object _machineCountLock = new object();

        public MachinesViewModel(IActiveDirectoryService adService, IMessageBox messageBox, IDispatcher dispatcher, IDialogHost dialogHost, IProbeHost probeHost, CancellationToken cancelToken) : base(dispatcher)
        {
            this.messageBox = messageBox;
            this.cancelToken = cancelToken;
            this.adService = adService;
            this.dialogHost = dialogHost;
            this.probeHost = probeHost;
            Machines = new ObservableCollection<EndpointMachineViewModel>();
            // GetDefaultView returns the same view for the same collection, so filters set on it
            // apply to every control bound to Machines through that default view.
            View = CollectionViewSource.GetDefaultView(Machines);
            Machines.CollectionChanged += Machines_CollectionChanged;

            TextSearchViewModel = new TextSearchViewModel();
            TextSearchViewModel.PropertyChanged += OnTextSearchPropertyChanged;

            EndpointStatusFilterViewModel = new EndpointStatusFilterViewModel();
            EndpointStatusFilterViewModel.PropertyChanged += OnEndpointStatusFilterViewModelPropertyChanged;

            // Accepts every row until DomainFilter replaces Filter with an OU test;
            // FilterProperties names the item property that the live-filtered view watches for
            // this filter.
            ADFilter = new MachineFilterViewModel
            {
                Label = "AD Filter",
                Command = new ActionCommand { Action = DomainFilter },
                FilterProperties = new[]{ "Machine.OrganizationalUnits" },
                Filter = (o) =>
                {
                    return true;
                }
            };

            RefreshCommand = new ActionCommand { Action = Refresh };
            ClearCommand = new ActionCommand { Action = ClearGrid };
            // Toggles against the visible rows: with 3 of 3 visible rows checked, AllChecked is
            // true and the command unchecks them; with 2 of 3 checked, it checks all 3.
            CheckAllCommand = new ActionCommand { Action = () => CheckAll(!AllChecked) };

            // Subscribe to view changes
            view.CollectionChanged += View_CollectionChanged;
        }

        public string MachineCount => _machineCount.ToString();

        /// <summary>
        /// Counts selected rows among the visible ones only, so selections hidden by a filter are
        /// left out.
        /// </summary>
        public string SelectedMachineCount => FilteredMachines?.Count(c => c.IsSelected).ToString();

        public void OnSelectedMachinesCountChanged()
        {
            FirePropertyChanged(nameof(SelectedMachineCount));;
        }

        /// <summary>
        /// Listens to the filtered view rather than to Machines, so filtering that hides or shows
        /// rows also updates MachineCount and the selection properties.
        /// </summary>
        private void View_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (_machineCountLock)
            {
                // view.Count is the filtered row count; WPF's default view for an
                // ObservableCollection is a ListCollectionView, so the cast succeeds for the view
                // built in the constructor.
                ListCollectionView view = sender as ListCollectionView;
                if (view == null) 
                    return; // Bail out early if sender is not a ListCollectionView

                // Move and Replace leave the row count unchanged, so they raise nothing.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                    case NotifyCollectionChangedAction.Remove:
                    case NotifyCollectionChangedAction.Reset:
                        _machineCount = view.Count;
                        FirePropertyChanged(nameof(this.MachineCount));
                        FirePropertyChanged(nameof(Selected));
                        FirePropertyChanged(nameof(HasItems));
                        FirePropertyChanged(nameof(AllChecked));
                        FirePropertyChanged(nameof(HasUninstallableMachines));
                        FirePropertyChanged(nameof(SelectedMachineCount));
                        break;
                }
            }
        }

        private void Refresh()
        {
            // Host pinging service
            probeHost.Refresh();
        }

        private void ClearGrid()
        {
            // Host pinging service
            probeHost.Clear();
        }

        /// <summary>
        /// Only a change of FilterText rebuilds the predicate; other property changes on the search
        /// model are ignored.
        /// </summary>
        private void OnTextSearchPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(TextSearchViewModel.FilterText):
                    ApplyFilters();
                    break;
            }
        }

        private void OnEndpointStatusFilterViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(EndpointStatusFilterViewModel.Filter):
                    ApplyFilters();
                    break;
            }
            
        }

        /// <summary>
        /// Walks from the end so that removing the entry at i only shifts entries already visited.
        /// Index 0 is never tested itself, but it still takes part as the match for later entries,
        /// which are then removed in its favour.
        /// </summary>
        internal void RemoveDuplicates()
        {
            int merged = 0;
            for( var i=Machines.Count-1; i>0; i--)
            {
                if(MatchAndMerge(Machines[i]))
                {
                    merged++;
                }
            }
            if( merged > 0)
            {
                messageBox.Alert(string.Format("Merged {0} duplicate machines.", merged),"Information");
            }
        }


        /// <summary>
        /// Each call builds a new selector model, so OU choices from an earlier IncludeAD are not
        /// carried over; DomainFilter works on this model.
        /// </summary>
        public void IncludeAD()
        {
            ADFilter.IsVisible = true;
            adFilterVm = new ADFilterSelectorViewModel(adService, messageBox, cancelToken);
            adFilterVm.Initialize(); //kick off the rebinding
            ApplyFilters();
        }

        public void ExcludeAD()
        {

            ADFilter.IsVisible = false;
            UIAction(()=>ApplyFilters());
        }


        /// <summary>
        /// Edits a clone so that cancelling the dialog leaves adFilterVm and the active filter
        /// untouched; only an accepted, non-cleared result replaces adFilterVm. adFilterVm is
        /// assigned only in IncludeAD and here, so IncludeAD must have run first, or Clone throws
        /// and the catch logs it. ApplyFilters runs afterwards in every case, including cancel and
        /// error.
        /// </summary>
        public void DomainFilter()
        {
            ADFilterSelector view = new ADFilterSelector();
            try
            {
                // Create and pass in the new View Models
                ADFilterSelectorViewModel localVM = adFilterVm.Clone();
                // Cleared so that the flags checked below come from this showing of the dialog
                // only.
                localVM.DialogResult = null; // Reset the Dialog Result
                localVM.WasCleared = false; //Reset the Cleared property
                view.DataContext = localVM;
                
                if (dialogHost.ShowDialog(view) == true)
                {
                    if (localVM.WasCleared)
                    {
                        //Clear it
                        ADFilter.IsSelected = false; //Hide the text
                        ADFilter.Filter = (o) => true; //Reset the Filter
                        // Clearing acts on adFilterVm, not on the clone, so the stored model drops
                        // its OU selections for the next Clone.
                        foreach (var ou in adFilterVm.OUs)
                        {
                            //Clear the selected state
                            ou.IsSelected = false;
                        }
                    }
                    else
                    {
                        adFilterVm = localVM;
                        ADFilter.IsSelected = true;

                        // A null IsSelected marks a partly selected node; both it and fully
                        // selected nodes contribute whatever GetSelected returns. The list is
                        // built once here, so the filter below uses this snapshot of the
                        // selection.
                        var selected = adFilterVm.OUs.Where(o => o.IsSelected == null || o.IsSelected == true)
                                                        .SelectMany(o => o.GetSelected())
                                                        .ToList();
                        ADFilter.Filter = (o) =>
                        {
                            EndpointMachineViewModel tvm = o as EndpointMachineViewModel;
                            if (tvm == null)
                                return false;

                            // A row matches when it contains every element of some selected OU's
                            // FullPath. Example: FullPath [Sales, East] against machine OUs [Corp,
                            // Sales, East] gives an intersection of 2, equal to the path length,
                            // so the row passes; against [Corp, Sales] it gives 1 and fails.
                            return selected.Any(ou => tvm.Machine.OrganizationalUnits.Intersect(ou.FullPath).Count() == ou.FullPath.Count);//Query optimization for ALL matching
                        };
                    }
                }


            }
            catch (Exception ex)
            {
                Logger.Error("Error creating AD Filter dialog", ex);
            }
            finally
            {
                // Runs even when the dialog throws, detaching the clone from the view.
                view.DataContext = null;
            }
            //Apply the Filter
            ApplyFilters();
        }


        /// <summary>
        /// Rebuilds the view's predicate: text search, then endpoint status, then the AD test only
        /// when ADFilter.IsVisible, stopping at the first failure. Assigning Filter makes the view
        /// re-evaluate every row at once.
        /// </summary>
        private void ApplyFilters()
        {
            //Apply the Base Filter
            view.Filter = (o) =>
            {
                //Rules
                //Columnbar filters are ANDed together
                //Row filters are ANDed together

                bool isMatch = false;

                //Text Search Filter
                isMatch = TextSearchViewModel.Filter(o);
                if (!isMatch)
                    return false;
                //Endpoint Status Filter
                isMatch = EndpointStatusFilterViewModel.Filter(o);
                if (!isMatch)
                    return false;

                //Check for the AD Filter
                if (ADFilter.IsVisible)
                {
                    // When the AD filter is hidden, isMatch still holds true from the status
                    // check, so stored AD selections never exclude rows.
                    isMatch = ADFilter.Filter(o);
                }

                return isMatch;
            };

            //Apply the live filtering
            var asLiveCollection = View as ICollectionViewLiveShaping;
            // Live filtering lets the view re-test a row when one of the listed item properties
            // changes, without reassigning the filter; the names are the union of each active
            // filter's FilterProperties.
            if (asLiveCollection != null && asLiveCollection.CanChangeLiveFiltering)
            {
                var propertyNames = TextSearchViewModel.FilterProperties
                    .Union(EndpointStatusFilterViewModel.FilterProperties);
                if (ADFilter.IsVisible)
                {
                    propertyNames = propertyNames
                        .Union(ADFilter.FilterProperties);
                }
                if (propertyNames != null && propertyNames.Any())
                {
                    foreach (var p in propertyNames.Distinct())
                    {
                        asLiveCollection.LiveFilteringProperties.Add(p);
                    }
                }
               
                asLiveCollection.IsLiveFiltering = true;
            }

        
        }

        /// <summary>
        /// Clears through UIAction, hides the AD filter through ExcludeAD and returns true in every
        /// case.
        /// </summary>
        public bool Clear()
        {
            UIAction(()=> Machines.Clear());
            FirePropertyChanged("AnyMachines");

            //Update the settings
            ExcludeAD();

            return true;
        }

        /// <summary>
        /// Writes every machine in Machines, including rows hidden by the filters, to a new or
        /// overwritten file. Returns false on an empty path or on any exception, which is logged.
        /// </summary>
        public bool Export(string exportFileLocation)
        {
            if (string.IsNullOrEmpty(exportFileLocation))
            {
                Logger.Error("No file path provided for data export");
                return false;
            }

            try
            {
                using (StreamWriter file = File.CreateText(exportFileLocation))
                {
                    // Add CSV header
                    file.WriteLine("Host Name, IP address, Status, Installed,\"Full Message\"");

                    // Add machine values
                    foreach (var endpointMachine in Machines)
                    {
                        // The header names five columns; each record has four fields, plus a fifth
                        // only when the machine has deployments.
                        file.WriteLine(FormatMachineForCSVOutput(endpointMachine));
                    }
                }

                return true;

            }
            catch (Exception e)
            {
                Logger.Error($"Error writing output file {exportFileLocation} : {e}");
                return false;
            }
        }
        private string FormatMachineForCSVOutput(EndpointMachineViewModel machine)
        {
            StringBuilder record = new StringBuilder();

            record.Append(EscapeForCSV(machine.Machine.HostName));
            record.Append(",");
            record.Append(EscapeForCSV(machine.Machine.IPAddress));
            record.Append(",");
            record.Append(EscapeForCSV(machine.EndPointMachineStatus));
            record.Append(",");
            record.Append(EscapeForCSV(machine.EndPointAgentDeploymentStatus));

            // Each deployment is formatted status:message, and all of them are joined by tabs
            // inside one quoted field; two deployments give S1:M1, a tab, then S2:M2.
            if (machine.Deployments.Any())
            {
                record.Append(",");
                record.Append(EscapeForCSV(String.Join("\t", machine.Deployments.Select(
                    m=>$"{m.DeploymentStatus}:{m.DeploymentMessage}"))));
            }
            

            return record.ToString();
        }
        /// <summary>
        /// A null value becomes an empty, unquoted field. Otherwise the value is wrapped in quotes,
        /// inner quotes are doubled and Environment.NewLine or a bare line feed becomes a space so
        /// each record stays on one line. Example: ab"c becomes "ab""c".
        /// </summary>
        private string EscapeForCSV(string value)
        {
            if (value == null)
                return String.Empty;

            return "\"" + value.Replace("\"", "\"\"").Replace(Environment.NewLine, " ").Replace("\n", " ") + "\"";
        }

        /// <summary>
        /// Touches only visible rows, so rows hidden by a filter keep their selection. Each
        /// IsSelected change raises the per-item handlers; the selected count is raised once after
        /// the loop.
        /// </summary>
        public void CheckAll(bool check)
        {
            if (IsChecking)
                return;

            IsChecking = true;
            //Only select the ones being shown
            foreach (var machine in FilteredMachines)
            {
                machine.IsSelected = check;
            }
            IsChecking = false;

            OnSelectedMachinesCountChanged();
        }

        

        /// <summary>
        /// Null is logged and ignored. The new row's change handler is attached by
        /// Machines_CollectionChanged, not here, and a row that passes the filter also reaches
        /// View_CollectionChanged, which updates MachineCount.
        /// </summary>
        public void AddMachine(ITargetMachine machine)
        {
            if (machine == null)
            {
                Logger.Error("Could not add null");
                return;
            }
            try
            {
                Machines.Add(new EndpointMachineViewModel() { Machine = machine });

                if (Machines.Count == 1)
                {
                    FirePropertyChanged("AnyMachines");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        /// <summary>
        /// Merges machine with every other entry that FindMatches returns, in both directions: an
        /// empty HostName on either side takes the other's, each IP list gains the other's missing
        /// addresses, and a true KnownToBeOnline on either side is copied to the other. Example:
        /// entry A is named pc1 with IP X, and entry B has no name and IPs X and Y; B finds A
        /// through the shared X, B's name becomes pc1, and A gains Y. Returns whether any match
        /// existed.
        /// </summary>
        private bool MatchAndMerge(ITargetMachine machine)
        {
            var matches = FindMatches(machine);
            if (matches != null && matches.Count() > 0)
            {
                // ToList snapshots the query, so the loop does not re-run FindMatches against
                // Machines while merged values change.
                foreach (var match in matches.ToList())
                {
                    // The match's handler is detached while its machine is edited and re-attached
                    // in finally, even when a merge step throws.
                    match.PropertyChanged -= Machine_PropertyChanged;
                    try
                    {
                        Logger.Info($"Merging {match.Machine} with {machine}");

                        if (String.IsNullOrEmpty(match.Machine.HostName))
                        {
                            match.Machine.HostName = machine.HostName;
                        }
                        if (String.IsNullOrEmpty(machine.HostName))
                        {
                            machine.HostName = match.Machine.HostName;
                        }

                        foreach (var ipaddress in machine.IPAddresses)
                        {
                            if (!match.Machine.IPAddresses.Contains(ipaddress))
                            {
                                match.Machine.IPAddresses.Add(ipaddress);
                            }
                        }
                        foreach (var ipaddress in match.Machine.IPAddresses)
                        {
                            if (!machine.IPAddresses.Contains(ipaddress))
                            {
                                machine.IPAddresses.Add(ipaddress);
                            }
                        }
                        if (match.Machine.KnownToBeOnline == true)
                        {
                            machine.KnownToBeOnline = true;
                        }
                        if (machine.KnownToBeOnline == true)
                        {
                            match.Machine.KnownToBeOnline = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                    }
                    finally
                    {
                        match.PropertyChanged += Machine_PropertyChanged;
                    }
                }

                return true;
            }
            return false;
        }
        /// <summary>
        /// The matched entry survives and tvm itself is removed. Its handler is detached first and
        /// attached again only when nothing matched, so a removed entry keeps no subscription.
        /// </summary>
        private bool MatchAndMerge(EndpointMachineViewModel tvm)
        {
            tvm.PropertyChanged -= Machine_PropertyChanged; //Remove event
            if (MatchAndMerge(tvm.Machine))
            {
                Machines.Remove(tvm);
                return true;
            }
            tvm.PropertyChanged += Machine_PropertyChanged; //Add event back
            return false;
        }
        private IEnumerable<EndpointMachineViewModel> FindMatches(ITargetMachine machine)
        {
            // A candidate must be a different object and match on one of these: host name, FQDN
            // against FQDN, FQDN against this host name, or a shared IP when the host names
            // differ. It must also have an equal ObjectGuid. Name comparisons ignore case.
            return Machines.Where(t =>
             //ReferenceEquals
             t.Machine != machine
             //And Hostnames match either by HostName or FQDN
             && (
                ((t.Machine.HostName != null) && t.Machine.HostName.Equals(machine.HostName, StringComparison.InvariantCultureIgnoreCase))
                || ((t.Machine.FQDN != null) && t.Machine.FQDN.Equals(machine.FQDN, StringComparison.InvariantCultureIgnoreCase))
                || ((t.Machine.FQDN != null) && t.Machine.FQDN.Equals(machine.HostName, StringComparison.InvariantCultureIgnoreCase))
                || (t.Machine.IPAddresses.Intersect(machine.IPAddresses).Count() > 0
                    && ((t.Machine.HostName == null) || !t.Machine.HostName.Equals(machine.HostName, StringComparison.InvariantCultureIgnoreCase)))
                )
             //and the GUIDs must match, or both be unassigned
             && (t.Machine.ObjectGuid == machine.ObjectGuid)
             );

        }

        /// <summary>
        /// Keeps one Machine_PropertyChanged subscription per listed item: attached on Add,
        /// detached on Remove; other actions change no subscriptions.
        /// </summary>
        private void Machines_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (EndpointMachineViewModel newMachine in e.NewItems)
                {
                    newMachine.PropertyChanged += Machine_PropertyChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (EndpointMachineViewModel oldMachine in e.OldItems)
                {
                    oldMachine.PropertyChanged -= Machine_PropertyChanged;
                }
            }
            FirePropertyChanged("Selected");
            FirePropertyChanged("HasItems");
            FirePropertyChanged("AllChecked");
            FirePropertyChanged("AnyMachines");
            FirePropertyChanged("HasUninstallableMachines");
        }

        /// <summary>
        /// Any item property change re-raises HasUninstallableMachines, since that property depends
        /// on deployment state as well as on selection.
        /// </summary>
        private void Machine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                FirePropertyChanged("Selected");
                FirePropertyChanged("AllChecked");
            }
            FirePropertyChanged("HasUninstallableMachines");
        }

        public bool HasInstallableMachines => FilteredMachines.Any(a => a.IsSelected);

        /// <summary>
        /// Needs selection and a deployed agent; only an IsEndpointAgentDeployed equal to true
        /// counts.
        /// </summary>
        public bool HasUninstallableMachines => FilteredMachines.Any(a => a.IsSelected && a.Machine.IsEndpointAgentDeployed == true);

        /// <summary>
        /// Same test as HasUninstallableMachines plus IsSyslogProxy equal to true;
        /// GetSelectedSyslogProxyMachines returns the rows for the same test.
        /// </summary>
        public bool HasSyslogProxyMachinesSelected => FilteredMachines.Any(a => a.IsSelected && a.Machine.IsEndpointAgentDeployed == true && a.Machine.IsSyslogProxy == true);

        public IEnumerable<EndpointMachineViewModel> GetSelectedSyslogProxyMachines()
        {
            return FilteredMachines.Where(a => a.IsSelected && a.Machine.IsEndpointAgentDeployed == true && a.Machine.IsSyslogProxy == true);
        }
        private bool isGroupColumnVisible;

        public bool IsGroupColumnVisible
        {
            get => isGroupColumnVisible;
            set
            {
                isGroupColumnVisible = value;
                FirePropertyChanged(nameof(IsGroupColumnVisible));
            }
        }
    }
}
