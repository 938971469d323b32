using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Migration result of one group. Equal when every field is equal.
    /// </summary>
    public class GroupStatus
    {
        /// <summary>Group name.</summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>Path of the group in the old console ("A/B/C").</summary>
        [JsonProperty(PropertyName = "full_path")]
        public string FullPath { get; set; }

        /// <summary>State of its migration.</summary>
        [JsonProperty(PropertyName = "state")]
        public string GroupState { get; set; }

        /// <summary>Id in the old console.</summary>
        [JsonProperty(PropertyName = "zenletix_id")]
        public string ZenletixId { get; set; }

        /// <summary>Id in the cloud console.</summary>
        [JsonProperty(PropertyName = "nebula_id")]
        public string NebulaId { get; set; }

        /// <summary>Name of its policy.</summary>
        [JsonProperty(PropertyName = "policy_name")]
        public string PolicyName { get; set; }

        /// <summary>Policy id in the old console.</summary>
        [JsonProperty(PropertyName = "zenletix_policy_id")]
        public string ZenletixPolicyId { get; set; }

        /// <summary>Policy id in the cloud console.</summary>
        [JsonProperty(PropertyName = "nebula_policy_id")]
        public string NebulaPolicyId { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is GroupStatus other && Name == other.Name && FullPath == other.FullPath &&
                   GroupState == other.GroupState && ZenletixId == other.ZenletixId &&
                   NebulaId == other.NebulaId && PolicyName == other.PolicyName &&
                   ZenletixPolicyId == other.ZenletixPolicyId && NebulaPolicyId == other.NebulaPolicyId;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return (Name + "|" + FullPath + "|" + GroupState + "|" + ZenletixId + "|" + NebulaId).GetHashCode();
        }
    }
}
