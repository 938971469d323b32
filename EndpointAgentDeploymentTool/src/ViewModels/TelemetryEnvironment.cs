namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Simply represents the telemetry environment. Defaults to 'None' - this value will
    /// never send telemetry - can be used to disable deployment tool telemetry through registry keys.
    /// </summary>
    public enum TelemetryEnvironment
    {
        /// <summary>
        /// None is the first member, so it has the value zero and is what an unset
        /// TelemetryEnvironment field holds.
        /// </summary>
        None,
        /// <summary>
        /// Test/local
        /// </summary>
        Dev,
        /// <summary>
        /// QA
        /// </summary>
        QA,
        /// <summary>
        /// Production
        /// </summary>
        Production,
        /// <summary>
        /// This option takes the beacon string passed on the command line as an argument
        /// </summary>
        Custom
    }
}
