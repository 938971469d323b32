/*
 * Login body of email, password and one-time code; the code is serialized under the "otp" key.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class UserLoginRequest
    {
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
        /// <example>123456</example>
        [JsonProperty(PropertyName = "otp")]
        public string TwoFACode { get; set; }
    }
}
