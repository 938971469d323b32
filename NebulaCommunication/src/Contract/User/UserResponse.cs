using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    /// <summary>
    /// User object as represented in the API.
    /// </summary>
    public class UserResponse
    {
        /// <summary>
        /// Unique user id.
        /// </summary>
        [JsonProperty(PropertyName = "user_id")]
        public string UserId { get; set; }

        /// <summary>
        /// Username.
        /// </summary>
        [JsonProperty(PropertyName = "display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Email.
        /// </summary>
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        /// <summary>
        /// Feature flags
        /// </summary>
        [JsonProperty(PropertyName = "feature_flags")]
        public string[] FeatureFlags { get; set; }
    }
}
