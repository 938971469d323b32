namespace EndpointAgentDeploymentTool.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Input;
    using DrameRex.Domain;

    /// <summary>
    /// Machine Filtering
    /// </summary>
    public class MachineFilterViewModel : NotifyPropertyChangedBase, IPredicateFilter
    {
        /// <summary>
        /// Filter label
        /// </summary>
        public string Label { get; set; }
       
        /// <summary>
        /// Left null unless a caller assigns it.
        /// </summary>
        public Predicate<object> Filter { get; set; }

        public IEnumerable<string> FilterProperties { get; set; }

        /// <summary>
        /// Filter command
        /// </summary>
        public ICommand Command { get; set; }

        /// <summary>
        /// Selected property
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Visible property
        /// </summary>
        private bool isVisible;

        /// <summary>
        /// Gets or sets a value indicating whether gets or sets if this filter is selected
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                // Raised only when the value really changes, so assigning the same value again
                // refreshes nothing in the view.
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.FirePropertyChanged("IsSelected");
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return this.isVisible;
            }
            set
            {
                // Same rule as IsSelected: a change is raised only on a real change of value.
                if (this.isVisible != value)
                {
                    this.isVisible = value;
                    this.FirePropertyChanged("IsVisible");
                }
            }
        }
    }
}
