/*
 * Supplies a list of status choices and a matching predicate for filtering endpoint rows by their
 * status text. The constructor fills Options with six choices and selects "All". Changing
 * SelectedFilter also raises Filter, so consumers can fetch the predicate again. The predicate
 * reads the selectedFilter field when it runs, not when it is created. FilterProperties names
 * EndPointMachineStatus as the property whose change calls for re-evaluation. The cases follow the
 * same ranking as EndpointMachineViewModel.EndPointMachineStatus, where a known online state
 * outranks the cancelled flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class EndpointStatusFilterViewModel : NotifyPropertyChangedBase, IPredicateFilter
    {
        private EndpointStatusViewModel selectedFilter;

        public ObservableCollection<EndpointStatusViewModel> Options { get; } = new ObservableCollection<EndpointStatusViewModel>();


        public EndpointStatusFilterViewModel()
        {
            // The initial selection is the same instance as Options[0], so a reference comparison
            // against the list finds "All".
            selectedFilter = new EndpointStatusViewModel {Description = "All", Value = EndpointStatus.All};
            Options.Add(selectedFilter);
            Options.Add(new EndpointStatusViewModel { Description = "Online", Value = EndpointStatus.Online });
            Options.Add(new EndpointStatusViewModel { Description = "Offline", Value = EndpointStatus.Offline });
            Options.Add(new EndpointStatusViewModel { Description = "Probing", Value = EndpointStatus.Probing });
            Options.Add(new EndpointStatusViewModel { Description = "Queued for probing", Value = EndpointStatus.QueuedForProbing });
            Options.Add(new EndpointStatusViewModel { Description = "Cancelled", Value = EndpointStatus.Cancelled });
        }

        public EndpointStatusViewModel SelectedFilter
        {
            get
            {
                return selectedFilter;
            }

            set
            {
                // Reference comparison, so choosing the current item again raises nothing.
                if(selectedFilter != value)
                {
                    selectedFilter = value;
                    FirePropertyChanged("SelectedFilter");
                    FirePropertyChanged("Filter");
                }
                
            }
        }

        public Predicate<object> Filter
        {
            get
            {
                return o =>
                {
                    // Items that are not endpoint rows always pass.
                    var machine = o as EndpointMachineViewModel;
                    if(machine == null)
                    {
                        return true;
                    }

                    // The field is read on each call, so a predicate fetched earlier follows later
                    // selections too.
                    switch (selectedFilter.Value)
                    {
                        case EndpointStatus.All:
                            return true;
                        case EndpointStatus.Online:
                            return machine.Machine.KnownToBeOnline != null && machine.Machine.KnownToBeOnline.Value;
                        case EndpointStatus.Offline:
                            return machine.Machine.KnownToBeOnline != null && !machine.Machine.KnownToBeOnline.Value;
                        case EndpointStatus.Probing:
                            // Requires no known online state and not cancelled, matching the
                            // status text, where Cancelled outranks Probing.
                            return !machine.IsCancelled && machine.Machine.IsProbing && machine.Machine.KnownToBeOnline == null;
                        case EndpointStatus.QueuedForProbing:
                            return !machine.IsCancelled && !machine.Machine.IsProbing && machine.Machine.KnownToBeOnline == null;
                        case EndpointStatus.Cancelled:
                            // A cancelled machine whose online state later becomes known matches
                            // Online or Offline instead of Cancelled.
                            return machine.IsCancelled && machine.Machine.KnownToBeOnline == null;
                    }

                    // Values outside the listed cases match nothing.
                    return false;
                };
            }
        }

        public IEnumerable<string> FilterProperties
        {
            // The IsCancelled setter and the KnownToBeOnline and IsProbing changes all raise
            // EndPointMachineStatus, so this one name covers each input the predicate reads.
            get { return new []{ "EndPointMachineStatus" }; }
        }

        public bool IsSelected { get; set; }
    }

    public class EndpointStatusViewModel : NotifyPropertyChangedBase
    {
        public string Description { get; set; }

        public EndpointStatus Value { get; set; }
    }
}
