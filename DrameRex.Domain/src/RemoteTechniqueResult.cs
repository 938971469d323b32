namespace DrameRex.Domain
{
    /// <summary>
    /// Outcome of an install or uninstall on one machine.
    /// </summary>
    public class RemoteTechniqueResult
    {
        /// <summary>True on success.</summary>
        public bool IsSuccess { get; set; }

        /// <summary>Error output.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>Standard output.</summary>
        public string Output { get; set; }
    }
}
