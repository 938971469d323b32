using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using DrameRex.Domain.Enums;

namespace DrameRex.Domain
{
    /// <summary>
    /// A directory organizational unit in the OU tree, with its selection state. With
    /// SelectionType.TriState a selection spreads to the children and a parent whose children differ
    /// reads null; with SelectionType.Binary each unit is selected on its own. Units added to
    /// Children get this unit as Parent.
    /// </summary>
    public class OrganizationalUnit : NotifyPropertyChangedBase
    {
        #region Fields

        private bool? isSelected = false;
        private bool isExpanded;
        private bool isSearchSelection;
        private SelectionType selectionType = SelectionType.TriState;
        private NebulaGroup nebulaGroup;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a unit with no children.
        /// </summary>
        public OrganizationalUnit()
        {
            Children = new ObservableCollection<OrganizationalUnit>();
            Children.CollectionChanged += OnChildrenChanged;
        }

        /// <summary>
        /// Creates a unit with its name and object GUID.
        /// </summary>
        public OrganizationalUnit(string name, Guid objectGuid) : this()
        {
            Name = name;
            ObjectGuid = objectGuid;
        }

        #endregion

        #region Properties

        /// <summary>Unit name.</summary>
        public string Name { get; set; }

        /// <summary>GUID of the OU object.</summary>
        public Guid ObjectGuid { get; set; }

        /// <summary>Parent unit; null for a top-level unit.</summary>
        public OrganizationalUnit Parent { get; private set; }

        /// <summary>Child units.</summary>
        public ObservableCollection<OrganizationalUnit> Children { get; }

        /// <summary>Names of the units from the top-level one down to this one.</summary>
        public List<string> FullPath
        {
            get
            {
                var path = new List<string>();
                for (var ou = this; ou != null; ou = ou.Parent)
                {
                    path.Insert(0, ou.Name);
                }
                return path;
            }
        }

        /// <summary>How selecting affects the tree; setting it sets the whole subtree.</summary>
        public SelectionType SelectionType
        {
            get => selectionType;
            set
            {
                selectionType = value;
                foreach (var child in Children)
                {
                    child.SelectionType = value;
                }
                FirePropertyChanged(nameof(SelectionType));
            }
        }

        /// <summary>Selected, not selected, or null for partly selected children (TriState).</summary>
        public bool? IsSelected
        {
            get => isSelected;
            set => SetIsSelected(value, true, true);
        }

        /// <summary>Expanded in the tree view.</summary>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    FirePropertyChanged(nameof(IsExpanded));
                }
            }
        }

        /// <summary>The current match of the OU search.</summary>
        public bool IsSearchSelection
        {
            get => isSearchSelection;
            set
            {
                if (isSearchSelection != value)
                {
                    isSearchSelection = value;
                    FirePropertyChanged(nameof(IsSearchSelection));
                }
            }
        }

        /// <summary>Console group linked to this unit; null when none.</summary>
        public NebulaGroup NebulaGroup
        {
            get => nebulaGroup;
            set
            {
                nebulaGroup = value;
                FirePropertyChanged(nameof(NebulaGroup));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies the unit and its subtree with the selection state.
        /// </summary>
        public OrganizationalUnit Clone()
        {
            var copy = new OrganizationalUnit(Name, ObjectGuid)
            {
                selectionType = selectionType,
                isSelected = isSelected,
                isExpanded = isExpanded,
                nebulaGroup = nebulaGroup
            };
            foreach (var child in Children)
            {
                copy.Children.Add(child.Clone());
            }
            return copy;
        }

        /// <summary>
        /// Every selected unit of the subtree, this one first, parents before children.
        /// </summary>
        public IEnumerable<OrganizationalUnit> GetSelected()
        {
            var result = new List<OrganizationalUnit>();
            if (IsSelected == true)
            {
                result.Add(this);
            }
            foreach (var child in Children)
            {
                result.AddRange(child.GetSelected());
            }
            return result;
        }

        /// <summary>
        /// The topmost selected units of the subtree: this one when selected (and includeSelf),
        /// else the topmost selected units below it.
        /// </summary>
        public IEnumerable<OrganizationalUnit> GetFirstSelects(bool includeSelf)
        {
            if (includeSelf && IsSelected == true)
            {
                return new List<OrganizationalUnit> { this };
            }
            return Children.SelectMany(c => c.GetFirstSelects(true)).ToList();
        }

        /// <summary>
        /// Builds the groups for the selected units of the subtree: a selected unit gives a group
        /// (for its GUID) holding the groups of its subtree; an unselected one hands on those of
        /// its children.
        /// </summary>
        public IEnumerable<NebulaGroup> CreateNebulaGroups()
        {
            var childGroups = Children.SelectMany(c => c.CreateNebulaGroups()).ToList();
            if (IsSelected != true)
            {
                return childGroups;
            }

            var group = new NebulaGroup(Name, ObjectGuid.ToString());
            foreach (var childGroup in childGroups)
            {
                group.Children.Add(childGroup);
            }
            return new List<NebulaGroup> { group };
        }

        /// <summary>
        /// Sets NebulaGroup of every unit of the subtree from the map of groups keyed by OU GUID.
        /// </summary>
        public void UpdateNebulaGroupsFromMap(Dictionary<string, NebulaGroup> map)
        {
            NebulaGroup = map.TryGetValue(ObjectGuid.ToString(), out var group) ? group : null;
            foreach (var child in Children)
            {
                child.UpdateNebulaGroupsFromMap(map);
            }
        }

        /// <summary>
        /// Name, for logs.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        private void SetIsSelected(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == isSelected)
            {
                return;
            }

            isSelected = value;
            if (SelectionType == SelectionType.TriState)
            {
                if (updateChildren && value.HasValue)
                {
                    foreach (var child in Children)
                    {
                        child.SetIsSelected(value, true, false);
                    }
                }

                if (updateParent)
                {
                    Parent?.UpdateSelectionFromChildren();
                }
            }
            FirePropertyChanged(nameof(IsSelected));
        }

        private void UpdateSelectionFromChildren()
        {
            bool? state = Children.Count > 0 ? Children[0].IsSelected : isSelected;
            if (Children.Any(c => c.IsSelected != state))
            {
                state = null;
            }
            SetIsSelected(state, false, true);
        }

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (OrganizationalUnit child in e.NewItems)
                {
                    child.Parent = this;
                }
            }
        }

        #endregion
    }
}
