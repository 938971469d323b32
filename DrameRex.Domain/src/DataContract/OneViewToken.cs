using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of the OneView token calls (api/v1/user/token/generate, .../mfa/generate).
    /// </summary>
    public class OneViewToken
    {
        /// <summary>The tokens.</summary>
        [JsonProperty(PropertyName = "payload")]
        public OneViewTokenPayload Payload { get; set; }
    }

    /// <summary>
    /// Tokens of a OneView sign-in (JWTs).
    /// </summary>
    public class OneViewTokenPayload
    {
        /// <summary>Bearer token of the OneView API.</summary>
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        /// <summary>Token naming the user.</summary>
        [JsonProperty(PropertyName = "id_token")]
        public string IdToken { get; set; }
    }
}
