/*
 * Wraps one target machine and the deployments started against it for display, turning the
 * machine's nullable flags into status text and re-raising changes so bound views refresh. The
 * constructor hooks the deployments collection, and each deployment added to it gets a handler so
 * that an IsComplete change re-raises HasPendingDeployments. Setting Machine moves the change
 * subscription from the old machine to the new one. OnMachineChanged then forwards each machine
 * change as "Machine" and as a dotted name, plus whichever derived status texts depend on it.
 * EndPointMachineStatus ranks a known online state above the cancelled flag, so a cancelled
 * machine that was already probed still shows Online or Offline.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class EndpointMachineViewModel : NotifyPropertyChangedBase
    {
        private bool isSelected;
        /// <summary>
        /// Read only by EndPointMachineStatus, where it matters just while KnownToBeOnline is null.
        /// </summary>
        private bool isCancelled;
        private ITargetMachine machine;
        /// <summary>
        /// Created once in the constructor, so the CollectionChanged handler is attached once;
        /// Deployments hands out this same instance, so callers add to it rather than replace it.
        /// </summary>
        private readonly ObservableCollection<TargetMachineViewModel> deployments;

        public EndpointMachineViewModel()
        {
            deployments = new ObservableCollection<TargetMachineViewModel>();
            deployments.CollectionChanged += OnDeploymentsChanged;
        }

        void OnDeploymentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only added items get the IsComplete handler, but removals, resets and moves still
            // fall through to re-raise HasPendingDeployments, since any change to the set can
            // change its answer.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (TargetMachineViewModel deployment in e.NewItems)
                {
                    deployment.PropertyChanged += OnTargetMachineViewModelChanged;
                } 
            }

            FirePropertyChanged("HasPendingDeployments");
        }

        private void OnTargetMachineViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other deployment properties are ignored because HasPendingDeployments reads only
            // IsComplete.
            if (e.PropertyName == "IsComplete")
            {
                FirePropertyChanged("HasPendingDeployments");
            }
        }

        public bool HasPendingDeployments
        {
            get
            {
                // True as soon as one deployment is incomplete; an empty collection gives false.
                return Deployments.Any(t => !t.IsComplete);
            }
        }

        public ITargetMachine Machine 
        {
            get 
            {
                return machine;
            }
            set
            {
                // Detaching first stops the previous machine's later changes from raising events
                // here.
                if (machine != null)
                {
                    machine.PropertyChanged -= OnMachineChanged;
                }

                machine = value;
                machine.PropertyChanged += OnMachineChanged;
                FirePropertyChanged("Machine");
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                isSelected = value;
                FirePropertyChanged("IsSelected");
            }
        }

        public bool IsCancelled
        {
            get
            {
                return isCancelled;
            }

            set
            {
                isCancelled = value;
                // The status text reads isCancelled, so it is raised along with IsCancelled.
                FirePropertyChanged("EndPointMachineStatus");
                FirePropertyChanged("IsCancelled");
            }
        }

        public string EndPointAgentDeploymentStatus
        {
            get 
            {
                // Maps the nullable flag three ways: null gives "Unknown", true gives "Installed",
                // false gives "Not Installed".
                if (machine.IsEndpointAgentDeployed == null)
                {
                    return "Unknown";
                }

                if (machine.IsEndpointAgentDeployed == true)
                {
                    return "Installed";
                }

                return "Not Installed";
            }
        }

        public string EndPointMachineStatus
        {
            get
            {
                // Checked in order: known online state, then cancelled, then probing, else queued.
                // Example: cancelled with KnownToBeOnline false returns "Offline", not
                // "Cancelled".
                if (machine.KnownToBeOnline != null)
                {
                    if (machine.KnownToBeOnline.Value) 
                    {
                        return "Online";
                    }

                    return "Offline";
                }

                if (isCancelled)
                {
                    return "Cancelled";
                } 

                if (machine.IsProbing)
                {
                    return "Probing";
                }

                return "Queued for probing";
            }
        }  
        
        public ObservableCollection<TargetMachineViewModel> Deployments 
        {
            get
            {
                return deployments;
            }
        }
        
        protected void OnMachineChanged(object sender, PropertyChangedEventArgs e)
        {
            FirePropertyChanged("Machine");
            // Also raised under a dotted name, for example "Machine.IsProbing", for listeners that
            // watch one machine property.
            FirePropertyChanged("Machine." + e.PropertyName);
            
            if (e.PropertyName == "IsEndpointAgentDeployed")
            {
                FirePropertyChanged("EndPointAgentDeploymentStatus");
            }
            
            // Both feed EndPointMachineStatus; the cancelled part of that status is raised by the
            // IsCancelled setter instead.
            if (e.PropertyName == "KnownToBeOnline" || e.PropertyName == "IsProbing")
            {
                FirePropertyChanged("EndPointMachineStatus");
            }
        }

    }
}
