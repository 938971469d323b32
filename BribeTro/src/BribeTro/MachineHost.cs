/*
 * Plain data carriers for machine details: OS identity, host naming and network adapters.
 * JsonProperty attributes give Newtonsoft.Json snake_case names, while nics and ips, having none,
 * serialize under their field names. As MarshalByRefObject types, instances are reached through
 * proxies across domains.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro
{
    public class OSInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "os_platform" )]
        public string osPlatform = null;

        [JsonProperty(PropertyName = "os_version")]
        public string osVersion = null;

        [JsonProperty(PropertyName = "os_architecture" )]
        public string osArchitecture = null;

        [JsonProperty(PropertyName = "os_release_name" )]
        public string osReleaseName = null;
    }

    public class NetInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "host_name")]
        public string hostName = null;

        [JsonProperty(PropertyName = "domain_name")]
        public string domainName = null;

        [JsonProperty(PropertyName = "dhcp_scope_name")]
        public string dhcpScopeName = null;

        /// <summary>
        /// One entry per adapter; stays null until something fills it.
        /// </summary>
        public NicInfo[] nics = null;
    }

    public class NicInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "mac_address")]
        public string macAddress;

        [JsonProperty(PropertyName = "description")]
        public string description;

        public string[] ips;
    }
}
