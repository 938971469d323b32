namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// nmap os family names (osclass osfamily) of the systems the agent can be deployed to; the
    /// member names are compared with the nmap values, ignoring case.
    /// </summary>
    public enum SupportedOSFamily
    {
        /// <summary>Microsoft Windows.</summary>
        Windows,
        /// <summary>Apple macOS.</summary>
        macOS
    }
}
