using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Claims of the OneView id token.
    /// </summary>
    public class OneViewIdToken
    {
        /// <summary>User's name.</summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
