/*
 * Maps one client machine record from the API's JSON: operating system details, directory
 * identity, timestamps, and a list of network cards, each with a MAC address and IP strings.
 */
using System;

using Newtonsoft.Json;
using System.Collections.Generic;

namespace NebulaCommunication.Contract.User
{
    /// <summary>
    /// Public properties for a client machine.
    /// </summary>
    public class MachineNetworkInfo
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "group_id")]
        public string GroupId { get; set; }

        [JsonProperty(PropertyName = "uuid")]
        public string Uuid { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// A missing online field leaves this false, the bool default.
        /// </summary>
        [JsonProperty(PropertyName = "online")]
        public bool IsOnline { get; set; }

        [JsonProperty(PropertyName = "os_architecture")]
        public string OsArchitecture { get; set; }

        [JsonProperty(PropertyName = "os_platform")]
        public string OsPlatform { get; set; }

        [JsonProperty(PropertyName = "os_release_name")]
        public string OsReleaseName { get; set; }

        /// <summary>
        /// Non-nullable, so an absent last_seen_at leaves default(DateTime) rather than null; the
        /// same holds for the two timestamps below.
        /// </summary>
        [JsonProperty(PropertyName = "last_seen_at")]
        public DateTime LastSeenUTC { get; set; }

        [JsonProperty(PropertyName = "created_at")]
        public DateTime CreatedUTC { get; set; }

        [JsonProperty(PropertyName = "updated_at")]
        public DateTime UpdatedUTC { get; set; }

        [JsonProperty(PropertyName = "host_name")]
        public string HostName { get; set; }

        [JsonProperty(PropertyName = "domain_name")]
        public string DomainName { get; set; }

        [JsonProperty(PropertyName = "fully_qualified_host_name")]
        public string FQDN { get; set; }

        [JsonProperty(PropertyName = "object_guid")]
        public string ObjectGuid { get; set; }

        [JsonProperty(PropertyName = "object_sid")]
        public string ObjectSid { get; set; }

        /// <summary>
        /// A boolean flag read from syslog_proxy_endpoint, not an address.
        /// </summary>
        [JsonProperty(PropertyName = "syslog_proxy_endpoint")]
        public bool SyslogProxyEndpoint { get; set; }

        /// <summary>
        /// Null when the nics field is absent; an empty JSON array gives an empty sequence.
        /// </summary>
        [JsonProperty(PropertyName = "nics")]
        public IEnumerable<NetworkInterfaceCard> Nics { get; set; }
    }

    /// <summary>
    /// One network card as nested in the nics array.
    /// </summary>
    public class NetworkInterfaceCard
    {
        [JsonProperty(PropertyName = "mac_address")]
        public string MacAddress { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// IP addresses stay as plain strings with no parsing.
        /// </summary>
        [JsonProperty(PropertyName = "ips")]
        public IEnumerable<string> Ips { get; set; }
    }
}
