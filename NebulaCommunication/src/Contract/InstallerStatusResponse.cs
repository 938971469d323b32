/*
 * Shapes the JSON answer that lists installers: a dictionary of installer entries keyed by string,
 * plus one tool URL.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NebulaCommunication.Contract
{
    public class InstallerStatus
    {
        [JsonProperty(PropertyName = "id")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Status stays a raw integer; no enum maps it here.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public int Status { get; set; }

        /// <summary>
        /// The type arrives as an enum name string, not a number, and StringEnumConverter maps it.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(PropertyName = "type")]
        public InstallerStatusTypeEnum InstallerType { get; set; }
    }

    public class InstallerStatusResponse
    {
        [JsonProperty(PropertyName = "installers")]
        public Dictionary<string, InstallerStatus> Installers { get; set; }

        [JsonProperty(PropertyName = "dnd_tool_url")]
        public string DnDUrl { get; set; }
    }
}
