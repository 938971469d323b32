/*
 * Groups remote task view models under a label for a tree, and keeps the group expanded whenever a
 * child is selected. The Children setter moves collection and per-child subscriptions to the new
 * collection, and the handlers re-check selection on each add, removal or child IsSelected change.
 */
using DrameRex.Domain;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class RemoteTaskGrouping : NotifyPropertyChangedBase
    {
        private bool isSelected;
        private bool isExpanded;
        private ObservableCollection<RemoteTaskViewModel> children;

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

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    FirePropertyChanged("IsExpanded");
                }
            }
        }

        public RemoteTaskGrouping()
        {
            // The setter attaches the collection handler.
            Children = new ObservableCollection<RemoteTaskViewModel>();
        }

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (RemoteTaskViewModel newItem in e.NewItems)
                    {
                        newItem.PropertyChanged += OnRemoteTaskPropertyChanged;
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A null OldItems is skipped rather than enumerated.
                if (e.OldItems != null)
                {
                    foreach (RemoteTaskViewModel oldItem in e.OldItems)
                    {
                        oldItem.PropertyChanged -= OnRemoteTaskPropertyChanged;
                    }
                }
            }

            // The compound OR only ever sets IsExpanded to true; removing or deselecting children
            // never collapses the group.
            IsExpanded |= Children.Any(child => child.IsSelected);
        }

        private void OnRemoteTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                IsExpanded |= Children.Any(child => child.IsSelected);
            }
        }

        public string Label { get; set; }

        public ObservableCollection<RemoteTaskViewModel> Children
        {
            get { return children; }
            set
            {
                // Null is rejected, so Children and the handlers above can always enumerate it.
                if (value == null)
                {
                    throw new ArgumentNullException("Children can not be null");
                }

                // Unsubscribing from the old collection and its children first stops a discarded
                // collection from still expanding this group.
                if (children != null)
                {
                    children.CollectionChanged -= OnChildrenChanged;
                    foreach (RemoteTaskViewModel child in children)
                    {
                        child.PropertyChanged -= OnRemoteTaskPropertyChanged;
                    }
                }

                children = value;
                children.CollectionChanged += OnChildrenChanged;
                foreach (RemoteTaskViewModel child in children)
                {
                    child.PropertyChanged += OnRemoteTaskPropertyChanged;
                }

                // A replacement collection that already holds a selected child expands the group
                // at once.
                IsExpanded |= Children.Any(child => child.IsSelected);
            }
        }
    }
}
