namespace DrameRex.Business
{
    /// <summary>
    /// Represents the outcome of an installer download
    /// </summary>
    public class InstallerDownloadResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerDownloadResult" /> class.
        /// </summary>
        /// <param name="isReady">if set to <c>true</c> [is ready].</param>
        /// <param name="newVersion">The new version.</param>
        public InstallerDownloadResult(bool isReady, string newVersion)
        {
            // Both values are fixed here; the properties are get-only. NewVersion is stored as
            // given, null included.
            IsReady = isReady;
            NewVersion = newVersion;
        }
        
        /// <summary>
        /// Gets a value indicating whether this instance is ready.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is ready; otherwise, <c>false</c>.
        /// </value>
        public bool IsReady { get; }

        /// <summary>
        /// Gets the new version.
        /// </summary>
        /// <value>
        /// The new version.
        /// </value>
        public string NewVersion { get; }
    }
}
