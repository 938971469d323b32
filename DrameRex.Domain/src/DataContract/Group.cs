using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// A console group (api/v1/groups).
    /// </summary>
    public class Group
    {
        /// <summary>Group id.</summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>Group name.</summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>Parent group id; empty for a root group.</summary>
        [JsonProperty(PropertyName = "parent_id")]
        public string ParentId { get; set; }

        /// <summary>Policy id.</summary>
        [JsonProperty(PropertyName = "policy_id")]
        public string PolicyId { get; set; }

        /// <summary>GUID of the directory OU the group stands for.</summary>
        [JsonProperty(PropertyName = "ou_object_id")]
        public string OuObjectId { get; set; }
    }
}
