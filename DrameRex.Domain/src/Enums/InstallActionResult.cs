namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// What is known of the last install action run on a machine.
    /// </summary>
    public enum InstallActionResult
    {
        /// <summary>Not known yet.</summary>
        Unknown,
        /// <summary>The remote process returned an exit code that means failure.</summary>
        ExitCodeInvalid
    }
}
