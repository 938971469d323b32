/*
 * Builds a telemetry payload describing this machine and the running tool, which Newtonsoft.Json
 * serializes using the property names and JsonProperty keys. Constructing a ClientInfo calls
 * Client.GatherClientInfo. That method reads the OS product name, build and UBR through one
 * registry key held in a static field, queries WMI for the BIOS serial number, asks kernel32 for
 * the native processor architecture, and fills fixed strings for build, program, affiliate and
 * caller. GatherClientInfo leaves many Client properties unassigned, such as scan flags, detection
 * counters and disk and memory details. Those keep their default values unless other code sets
 * them before serialization.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;

namespace EndpointAgentDeploymentTool.Telemetry
{
    /// <summary>
    /// Top-level payload object whose four properties serialize under lower-case keys set by
    /// JsonProperty, so renaming a C# property does not change the JSON.
    /// </summary>
    [Serializable]
    public class ClientInfo
    {
        /// <summary>
        /// All gathering happens eagerly here, so creating an instance touches the registry, WMI
        /// and kernel32, and any exception from those calls escapes the constructor; the license
        /// state is fixed to "licensed".
        /// </summary>
        public ClientInfo()
        {
            Client = Client.GatherClientInfo();
            Header = new Header();
            License = new License() { license_state = "licensed" };
            Nebula = new Nebula();
        }

        [JsonProperty("client")]
        public Client Client { get; set; }

        [JsonProperty("header")]
        public Header Header { get; set; }

        [JsonProperty("license")]
        public License License { get; set; }

        [JsonProperty("nebula")]
        public Nebula Nebula { get; set; }
    }

    /// <summary>
    /// Properties have no JsonProperty attributes, so their snake_case C# names are the JSON keys,
    /// and renaming one changes the payload.
    /// </summary>
    [Serializable]
    public class Client
    {
        /// <summary>
        /// Returns a string that defines current OS build with product name.
        /// </summary>
        /// <returns></returns>
        private static string GetOSVersionString()
        {
            // Get os version.
            StringBuilder strBuilder = new StringBuilder();
            // The result has the form ProductName (CurrentBuild.UBR); for example, "Windows 10
            // Pro", 19045 and 3803 give "Windows 10 Pro (19045.3803)".
            strBuilder.Append(currentVersionKey.GetValue("ProductName").ToString());
            strBuilder.Append(" (");
            strBuilder.Append(Client.GetOSBuildNumber());
            strBuilder.Append(".");
            strBuilder.Append(Client.GetUBR());
            strBuilder.Append(")");

            return strBuilder.ToString();
        }
        /// <summary>
        /// Returns a string with the BIOS Serial Number
        /// </summary>
        /// <returns></returns>
        private static string GetBIOSSerialNumber()
        {
            // Only the first Win32_BIOS instance is read, and "Unknown" is returned only when the
            // query yields no instances at all.
            using (ManagementObjectSearcher searcher =
                           new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject o in collection)
                {
                    // Returning from inside the loop still disposes this object, and the outer
                    // using blocks dispose the collection and the searcher.
                    using (o)
                    {
                        return (string)o["SerialNumber"];
                    }
                }
            }

            //Serial number was not found.
            return "Unknown";
        }


        /// <summary>
        /// Uses native Win32 command to find the CPU architecture.
        /// </summary>
        /// <param name="lpSystemInfo"></param>
        /// <remarks>
        /// There may be a way to accomplish this in .NET but a clean solution doesn't seem to be known.
        /// See stackoverflow post below for more information.
        /// http://stackoverflow.com/questions/336633/how-to-detect-windows-64-bit-platform-with-net
        /// </remarks>
        [DllImport("kernel32.dll")]
        static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// GetNativeSystemInfo reports the machine's own architecture even when the process runs as
        /// 32-bit under WOW64. A value not defined in ProcessorArchitecture, or any exception,
        /// leaves the result as Unknown.
        /// </summary>
        private static ProcessorArchitecture GetArchitecture()
        {
            var sysInfo = new SYSTEM_INFO();
            GetNativeSystemInfo(ref sysInfo);
            var arch = ProcessorArchitecture.Unknown;
            try
            {
                // Enum.IsDefined is given an int, and it throws if that does not match the enum's
                // underlying type; the empty catch then keeps Unknown.
                var wProcessorArchitecture = Convert.ToInt32(sysInfo.wProcessorArchitecture);
                if (Enum.IsDefined(typeof(ProcessorArchitecture), wProcessorArchitecture))
                {
                    arch = (ProcessorArchitecture)sysInfo.wProcessorArchitecture;
                }
            }
            catch (Exception) { }

            return arch;
        }

        /// <summary>
        /// The key is opened read-only once, when the Client type is initialized, and it is shared
        /// by the OS version, build and UBR readers.
        /// </summary>
        private static Microsoft.Win32.RegistryKey currentVersionKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);

        /// <summary>
        /// Convert.ToInt32 turns a missing (null) value into 0, so the result becomes "0", while a
        /// non-numeric string throws FormatException.
        /// </summary>
        private static string GetOSBuildNumber()
        {
            //value in registry in HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\CurrentBuild
            return Convert.ToInt32(currentVersionKey.GetValue("CurrentBuild")).ToString();
        }

        /// <summary>
        /// A missing UBR value becomes "0", so the version string then ends in "(build.0)".
        /// </summary>
        private static string GetUBR()
        {
            //value in registry in HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\UBR
            return Convert.ToInt32(currentVersionKey.GetValue("UBR")).ToString();
        }

        internal static Client GatherClientInfo()
        {
            // Fills only the identity and version fields; flags, counters and hardware details
            // other than the BIOS serial and architecture stay at their defaults.
            Client client = new Client();
            client.affiliate = Affiliate.GatherAffiliateInfo();
            client.architecture = GetArchitecture().ToString();
            client.bios_serial_number = GetBIOSSerialNumber();
            client.build = "business"; //Always business today
            client.caller = Caller.GetCallerInfo();
            client.language = CultureInfo.CurrentCulture.EnglishName;
            client.machine = Machine.GatherMachineInfo();
            // machine_guid is sent as an empty string rather than null.
            client.machine_guid = "";

            client.os_build = GetOSBuildNumber();

            client.os_version = GetOSVersionString();

            client.program = "NCEP-WIN-DADT";
            // ProductVersion is read from the file that holds the executing assembly, so it
            // reports this tool's own version.
            client.version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion; //Client Service Version

            return client;
        }

        public Affiliate affiliate { get; set; }
        public string architecture { get; set; }

        /// <summary>
        /// Flags and counters like these are not set by GatherClientInfo, so they serialize as
        /// false, 0 or null unless assigned elsewhere.
        /// </summary>
        public bool archive_scan_enabled { get; set; }
        public bool arw_enabled { get; set; }

        public string[] av_programs { get; set; }
        public bool beta_opt_in { get; set; }
        public string bios_serial_number { get; set; }

        /// <summary>
        /// Should always by business.
        /// </summary>
        public string build { get; set; }

        public Caller caller { get; set; }
        public Components components { get; set; }
        public Data data { get; set; }

        public int disc_size_mb { get; set; }

        public string disk_serial { get; set; }
        public string disk_signature { get; set; }

        public string filesystem { get; set; }
        public bool is_a_biz { get; set; }
        public bool is_virtual_machine { get; set; }

        /// <summary>
        /// English name of the current culture.
        /// </summary>
        public string language { get; set; }
        public Machine machine { get; set; }
        public string machine_guid { get; set; }
        public string machine_id3 { get; set; }
        public bool cyretor_enabled { get; set; }
        public string mem_serial { get; set; }
        public bool mwac_enabled { get; set; }
        public string os_build { get; set; }
        public string os_version { get; set; }

        public string percent_disc_free { get; set; }
        public int process_pwss_mb { get; set; }

        public string processor_id { get; set; }

        /// <summary>
        /// Always NCEP-WIN-DADT
        /// </summary>
        public string program { get; set; }

        public bool rootkit_scan_enabled { get; set; }

        public bool rtp_enabled { get; set; }
        public bool sp_early_start { get; set; }
        public bool sp_enabled { get; set; }

        public string tempId { get; set; }

        public int total_arw_detns { get; set; }
        public int total_exploit_blocks { get; set; }
        public int total_malware_detns { get; set; }
        public int total_mwac_blocks { get; set; }
        public int total_pum_detns { get; set; }
        public int total_pup_detns { get; set; }
        public int total_ram_mb { get; set; }
        public int total_rtp_blocks { get; set; }
        public int total_scans { get; set; }
        public string uuid { get; set; }
        public string vendor_id { get; set; }
        public string version { get; set; }

        public string volume_serial_number { get; set; }
    }

    [Serializable]
    public class Affiliate
    {
        /// <summary>
        /// Produces an affiliate with an empty id and the fixed name "business", matching the
        /// client's build value.
        /// </summary>
        internal static Affiliate GatherAffiliateInfo()
        {
            Affiliate affilate = new Affiliate();
            affilate.id = String.Empty;
            affilate.name = "business";

            return affilate;
        }
        public string id { get; set; }
        public string name { get; set; }
    }

    [Serializable]
    public class Caller
    {
        /// <summary>
        /// Name and trigger are fixed, so every payload reports the same caller and a "launch"
        /// trigger.
        /// </summary>
        internal static Caller GetCallerInfo()
        {
            Caller caller = new Caller();
            caller.name = "TelemetryController";
            caller.trigger = "launch";
            return caller;
        }

        /// <summary>
        /// Name of program initiating telemetry.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Operation that triggered telemetry.
        /// </summary>
        public string trigger { get; set; }
    }

    [Serializable]
    public class Components
    {
        public string CTLR { get; set; }
        public string DBCLS { get; set; }
    }

    [Serializable]
    public class Data
    {
        /// <summary>
        /// DefaultValue is metadata only and does not initialize the property, so a new Data holds
        /// nulls; Newtonsoft consults it only under DefaultValueHandling settings.
        /// </summary>
        [System.ComponentModel.DefaultValue("no")]
        public string proxy_auth { get; set; }
        [System.ComponentModel.DefaultValue("no")]
        public string proxy_enabled { get; set; }
        [System.ComponentModel.DefaultValue("no")]
        public string telemetry_optedout { get; set; }
    }
}
