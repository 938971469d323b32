/*
 * Holds the auth and refresh tokens from one API answer, each with its own expiry.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
    public class APITokens
    {
        [JsonProperty(PropertyName = "auth_token")]
        public APIToken AuthToken { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public APIToken RefreshToken { get; set; }
    }
}
