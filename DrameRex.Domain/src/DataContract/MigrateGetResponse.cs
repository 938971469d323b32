using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of GET /api/v1/migrate?id=: state of a migration job.
    /// </summary>
    public class MigrateGetResponse
    {
        /// <summary>Migration job id.</summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>Job state ("Completed", "Error", ...).</summary>
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        /// <summary>Details of the state (the error text).</summary>
        [JsonProperty(PropertyName = "detail")]
        public string Detail { get; set; }

        /// <summary>Result per migrated policy.</summary>
        [JsonProperty(PropertyName = "policies")]
        public IEnumerable<PolicyStatus> Policies { get; set; } = new List<PolicyStatus>();

        /// <summary>Result per migrated group.</summary>
        [JsonProperty(PropertyName = "groups")]
        public IEnumerable<GroupStatus> Groups { get; set; } = new List<GroupStatus>();
    }
}
