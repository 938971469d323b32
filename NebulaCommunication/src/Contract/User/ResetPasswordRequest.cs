/*
 * Request body holding only the email, serialized under the "email" key.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class ResetPasswordRequest
    {
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
    }
}
