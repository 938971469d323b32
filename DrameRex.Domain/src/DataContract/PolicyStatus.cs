using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Migration result of one policy. Equal when every field is equal.
    /// </summary>
    public class PolicyStatus
    {
        /// <summary>Policy name.</summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>State of its migration.</summary>
        [JsonProperty(PropertyName = "state")]
        public string PolicyState { get; set; }

        /// <summary>Id in the old console.</summary>
        [JsonProperty(PropertyName = "zenletix_id")]
        public string ZenletixId { get; set; }

        /// <summary>Id in the cloud console.</summary>
        [JsonProperty(PropertyName = "nebula_id")]
        public string NebulaId { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is PolicyStatus other && Name == other.Name && PolicyState == other.PolicyState &&
                   ZenletixId == other.ZenletixId && NebulaId == other.NebulaId;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return (Name + "|" + PolicyState + "|" + ZenletixId + "|" + NebulaId).GetHashCode();
        }
    }
}
