/*
 * User login reply mapped by Newtonsoft.Json, carrying the user's identity, role and tokens.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class LoginResponse
    {
        [JsonProperty(PropertyName = "user_id")]
        public string UserId { get; set; }
        [JsonProperty(PropertyName = "tokens")]
        public APITokens Tokens { get; set; }
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
        [JsonProperty(PropertyName = "display_name")]
        public string DisplayName { get; set; }
        /// <example>--ADMIN--</example>
        [JsonProperty(PropertyName = "role")]
        public string Role { get; set; }
        /// <summary>
        /// Computed from TwoFAToken and marked JsonIgnore, so it is neither read from nor written
        /// to JSON; it is true whenever a "token" object was present.
        /// </summary>
        [JsonIgnore]
        public bool IsTwoFAEnabled => TwoFAToken != null;
        [JsonProperty(PropertyName = "token")]
        public APIToken TwoFAToken { get; set; }
    }
}
