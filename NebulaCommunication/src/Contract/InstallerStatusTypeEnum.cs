namespace NebulaCommunication.Contract
{
    /// <summary>
    /// Every value is set explicitly, so new members need unused numbers. Reordering the list would
    /// not change what the existing numbers mean.
    /// </summary>
    public enum InstallerStatusTypeEnum
    {
        /// <summary>
        /// The Windows Installer MSI file with embedded downloader to keep the installer size smaller
        /// </summary>
        win_msi = 0,
        /// <summary>
        /// The Windows Installer Full files (EXE) will interact with windows installer
        /// </summary>
        win_full = 1,
        /// <summary>
        /// The Windows Web installer (EXE) will download and install the msi files
        /// </summary>
        win_web = 2,
        win_xp_msi = 3,
        win_xp_full = 4,
        mac_os = 5,
        /// <summary>
        /// The 64 bit version of the MSI installer (which does not deploy 32bit version of the DLLs)
        /// </summary>
        x64_msi = 6,
    }
}
