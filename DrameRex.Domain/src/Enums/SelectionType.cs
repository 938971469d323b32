namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// How selecting an organizational unit affects the tree.
    /// </summary>
    public enum SelectionType
    {
        /// <summary>A selection spreads to the children; a parent with mixed children reads null.</summary>
        TriState,
        /// <summary>Each unit is selected on its own.</summary>
        Binary
    }
}
