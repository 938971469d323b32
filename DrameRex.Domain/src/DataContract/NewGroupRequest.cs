using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Body of POST api/v1/groups.
    /// </summary>
    public class NewGroupRequest
    {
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
