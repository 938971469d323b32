using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of GET api/v1/groups.
    /// </summary>
    public class GroupsResponse
    {
        /// <summary>Every group of the account.</summary>
        [JsonProperty(PropertyName = "groups")]
        public IEnumerable<Group> Groups { get; set; }
    }
}
