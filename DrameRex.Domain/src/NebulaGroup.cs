using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DrameRex.Domain.DataContract;

namespace DrameRex.Domain
{
    /// <summary>
    /// A console group in the group tree: either read from the console, or built from a directory
    /// OU for the import preview (no Id yet). A console group that an OU is linked to keeps its Id
    /// and takes the OU's GUID.
    /// </summary>
    public class NebulaGroup : NotifyPropertyChangedBase
    {
        #region Fields

        private string name;
        private string ouObjectId;
        private bool isSiblingConflict;

        #endregion

        #region Constructors

        /// <summary>
        /// Wraps a group read from the console.
        /// </summary>
        public NebulaGroup(Group group) : this(group.Name, group.OuObjectId)
        {
            Id = group.Id;
            ParentId = group.ParentId;
            PolicyId = group.PolicyId;
        }

        /// <summary>
        /// Creates a group not yet in the console, standing for the OU with the given GUID.
        /// </summary>
        public NebulaGroup(string name, string ouObjectId)
        {
            this.name = name;
            this.ouObjectId = ouObjectId;
            Children = new ObservableCollection<NebulaGroup>();
        }

        #endregion

        #region Properties

        /// <summary>Console id; null until the group is created in the console.</summary>
        public string Id { get; set; }

        /// <summary>Console id of the parent group; empty for a root group.</summary>
        public string ParentId { get; set; }

        /// <summary>Console id of the group's policy.</summary>
        public string PolicyId { get; set; }

        /// <summary>Group name.</summary>
        public string Name
        {
            get => name;
            set
            {
                name = value;
                FirePropertyChanged(nameof(Name));
            }
        }

        /// <summary>GUID of the OU the group stands for; empty when none.</summary>
        public string OuObjectId
        {
            get => ouObjectId;
            set
            {
                ouObjectId = value;
                FirePropertyChanged(nameof(OuObjectId));
            }
        }

        /// <summary>Child groups.</summary>
        public ObservableCollection<NebulaGroup> Children { get; }

        /// <summary>True when a group of the same name sits beside it.</summary>
        public bool IsSiblingConflict
        {
            get => isSiblingConflict;
            set
            {
                isSiblingConflict = value;
                FirePropertyChanged(nameof(IsSiblingConflict));
            }
        }

        /// <summary>True while the group is not in the console.</summary>
        public bool IsNew => string.IsNullOrEmpty(Id);

        /// <summary>True when a console group was linked to an OU and the link is not yet sent.</summary>
        public bool IsLinked { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Copies the group and, one by one, its children.
        /// </summary>
        public NebulaGroup Clone()
        {
            var copy = new NebulaGroup(Name, OuObjectId)
            {
                Id = Id,
                ParentId = ParentId,
                PolicyId = PolicyId,
                IsSiblingConflict = IsSiblingConflict,
                IsLinked = IsLinked
            };
            foreach (var child in Children)
            {
                copy.Children.Add(child.Clone());
            }
            return copy;
        }

        /// <summary>
        /// Adds this group and its descendants that stand for an OU to the map, keyed by OU GUID.
        /// </summary>
        public void FillInOUNebulaMap(ref Dictionary<string, NebulaGroup> map)
        {
            if (!string.IsNullOrEmpty(OuObjectId))
            {
                map[OuObjectId] = this;
            }
            foreach (var child in Children)
            {
                child.FillInOUNebulaMap(ref map);
            }
        }

        /// <summary>
        /// Links this console group to the OU with the given GUID; CreateGroupInNebulaCloud sends it.
        /// </summary>
        public void Link(string ouObjectId)
        {
            OuObjectId = ouObjectId;
            IsLinked = true;
        }

        /// <summary>
        /// Creates the group in the console when it is new, or sends its link when it was linked,
        /// then does the same for its children under its console id. Throws when a call fails.
        /// </summary>
        public async Task CreateGroupInNebulaCloud(INebulaCommunication nebulaCommunication)
        {
            if (IsNew)
            {
                var created = await nebulaCommunication.CreateGroup(Name, ParentId, PolicyId, OuObjectId);
                Id = created.Id;
                PolicyId = created.PolicyId ?? PolicyId;
            }
            else if (IsLinked)
            {
                var linked = await nebulaCommunication.LinkGroup(new Group
                {
                    Id = Id,
                    Name = Name,
                    ParentId = ParentId,
                    PolicyId = PolicyId,
                    OuObjectId = OuObjectId
                });
                if (!linked)
                {
                    throw new InvalidOperationException($"Could not link group \"{Name}\"");
                }
                IsLinked = false;
            }

            foreach (var child in Children)
            {
                child.ParentId = Id;
                await child.CreateGroupInNebulaCloud(nebulaCommunication);
            }
        }

        /// <summary>
        /// Name and id, for logs.
        /// </summary>
        public override string ToString()
        {
            return $"{Name}({Id})";
        }

        #endregion
    }
}
