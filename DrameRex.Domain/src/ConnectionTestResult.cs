namespace DrameRex.Domain
{
    /// <summary>
    /// Outcome of a connection test.
    /// </summary>
    public class ConnectionTestResult
    {
        /// <summary>True when the host answered.</summary>
        public bool Success { get; set; }

        /// <summary>What happened.</summary>
        public string Message { get; set; }
    }
}
