using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using DrameRex.Domain;
using Newtonsoft.Json;

namespace DrameRex.Migration.Dto
{
    /// <summary>
    /// Group node of the selection tree; Children holds subgroups and ClientCollection leaves.
    /// </summary>
    public class TBL_ClientGroup : NotifyPropertyChangedBase, IGroupChild
    {
        /// <summary>
        /// Fixed IDs for the built-in all-clients and ungrouped-clients groups.
        /// </summary>
        public static readonly Guid AllClients = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        public static readonly Guid UngroupedClients = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");

        public static readonly string DomainGroupType = "DOMAIN";

        public TBL_ClientGroup()
        {
            this.Children = new ObservableCollection<IGroupChild>();
        }

        public Guid ID { get; set; }
        public string GroupName
        {
            get
            {
                // Only the backing field holds the raw name, so FullName and StorageGroup both
                // receive the suffixed text for domain groups.
                if (DomainGroupType.Equals(this.GroupType))
                    return groupName + " (Domain level group will be ignored)";
                else 
                    return groupName;
            }
            set
            {
                this.groupName = value;
                this.OnPropertyChanged("GroupName");
            }
        }
        private string groupName;

        public Guid PID { get; set; }

        [JsonIgnore]
        public string ParentPath { get; set; }

        [JsonIgnore]
        public string FullName
        {
            get
            {
                if (string.IsNullOrEmpty(this.ParentPath))
                    return (this.GroupName ?? "");
                // A ParentPath of "A/B" and a name of "C" give "A/B/C"; with no parent path the
                // result is just the name.
                return this.ParentPath + "/" + this.GroupName;
            }
        }

        public string NebulaID { get; set; }
        private bool isSelected;

        public ObservableCollection<IGroupChild> Children { get; private set; }

        public string GroupType
        {
            get { return groupType; }
            set
            {
                groupType = value;
                this.OnPropertyChanged("GroupType");
                // GroupName depends on GroupType, so both changes are announced.
                this.OnPropertyChanged("GroupName");
            }
        }

        private string groupType;

        public bool? IsSelected
        {
            get
            {
                // Unchecked with a checked descendant reads as null (indeterminate); a checked
                // group always reads true, whatever its children hold.
                if (!this.isSelected && this.HasSelectedChild)
                    return null; // three-state logic

                return this.isSelected;
            }                
            set
            {
                // Setting null touches no children and leaves this group's own flag false.
                if (this.isSelected != value)
                {
                    // Select all children when we toggle this one
                    if (true == value)
                        foreach (var child in this.Children)
                            child.IsSelected = true;

                    // Select none of the children when we toggle this one
                    if (false == value)
                        foreach (var child in this.Children)
                            child.IsSelected = false;
                    
                    // Children are updated first, so listeners see a consistent subtree when this
                    // notification fires.
                    this.isSelected = value.GetValueOrDefault();
                    this.FirePropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Represents three-state logic if we are unchecked, but have a descendant that is checked.
        /// </summary>
        public bool HasSelectedChild
        {
            get
            {
                // Walks the whole subtree, and every level walks again below itself, so cost grows
                // with tree depth.
                return this.Children.Any(c => c.IsSelected.GetValueOrDefault() || c.HasSelectedChild);
            }
        }
    }
}
