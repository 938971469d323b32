namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// Values of the console's installer status field (InstallerStatus.Status).
    /// </summary>
    public enum InstallerState
    {
        /// <summary>No state given.</summary>
        Unknown = 0,
        /// <summary>The installer is built and can be downloaded.</summary>
        Ok = 1
    }
}
