using System;

namespace EndpointAgentDeploymentTool.Telemetry
{
    /// <summary>
    /// Header of a telemetry record: when it was taken (UTC).
    /// </summary>
    [Serializable]
    public class Header
    {
        public DateTime time { get; set; }
    }

    /// <summary>
    /// Licence section of a telemetry record.
    /// </summary>
    [Serializable]
    public class License
    {
        public string license_state { get; set; }
    }

    /// <summary>
    /// Console section of a telemetry record: the signed-in account, null when nobody is signed in.
    /// </summary>
    [Serializable]
    public class Nebula
    {
        public string nebula_account_id { get; set; }
    }

    /// <summary>
    /// Machine section of a telemetry record.
    /// </summary>
    [Serializable]
    public class Machine
    {
        internal static Machine GatherMachineInfo()
        {
            Machine machine = new Machine();
            machine.processor_count = Environment.ProcessorCount;
            machine.is_64bit_os = Environment.Is64BitOperatingSystem;
            return machine;
        }

        public int processor_count { get; set; }
        public bool is_64bit_os { get; set; }
    }
}
