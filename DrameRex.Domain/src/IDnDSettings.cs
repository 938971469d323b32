namespace DrameRex.Domain
{
    /// <summary>
    /// Stored settings of the deployment: installer versions and last account.
    /// </summary>
    public interface IDnDSettings
    {
        /// <summary>Version of the Mac installer on disk.</summary>
        string MacInstallerVersion { get; set; }

        /// <summary>Version of the MSI installer on disk.</summary>
        string MsiInstallerVersion { get; set; }

        /// <summary>Version of the XP MSI installer on disk.</summary>
        string MsiInstallerXPVersion { get; set; }

        /// <summary>Account the installers were fetched for.</summary>
        string LastAccountId { get; set; }
    }
}
