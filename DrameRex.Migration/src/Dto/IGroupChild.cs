namespace DrameRex.Migration.Dto
{
    /// <summary>
    /// A node under a group in the migration selection tree: a subgroup or a client collection.
    /// </summary>
    public interface IGroupChild
    {
        /// <summary>Selected, not selected, or null when only part of it is selected.</summary>
        bool? IsSelected { get; set; }

        /// <summary>True when a node below it is selected.</summary>
        bool HasSelectedChild { get; }
    }
}
