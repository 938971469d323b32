using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Body of PUT api/v1/groups/{id}: the whole group.
    /// </summary>
    public class UpdateGroupRequest
    {
        /// <summary>Group id.</summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>Group name.</summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>Parent group id.</summary>
        [JsonProperty(PropertyName = "parent_id")]
        public string ParentId { get; set; }

        /// <summary>Policy id.</summary>
        [JsonProperty(PropertyName = "policy_id")]
        public string PolicyId { get; set; }

        /// <summary>GUID of the directory OU.</summary>
        [JsonProperty(PropertyName = "ou_object_id")]
        public string OuObjectId { get; set; }
    }
}
