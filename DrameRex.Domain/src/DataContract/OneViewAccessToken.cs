using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Claims of the OneView access token.
    /// </summary>
    public class OneViewAccessToken
    {
        /// <summary>Expiry, in seconds since 1970 UTC.</summary>
        [JsonProperty(PropertyName = "exp")]
        public long ExpirationTime { get; set; }
    }
}
