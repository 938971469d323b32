using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Body of the OneView 428 answer: the challenge sent back with the user's code.
    /// </summary>
    public class OneViewToken2FA
    {
        /// <summary>The challenge.</summary>
        [JsonProperty(PropertyName = "payload")]
        public OneViewToken2FAPayload Payload { get; set; }
    }

    /// <summary>
    /// Two-factor challenge.
    /// </summary>
    public class OneViewToken2FAPayload
    {
        /// <summary>Challenge token.</summary>
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
    }
}
