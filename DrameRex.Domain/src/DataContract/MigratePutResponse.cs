using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of PUT /api/v1/migrate.
    /// </summary>
    public class MigratePutResponse
    {
        /// <summary>Migration job id.</summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }
}
