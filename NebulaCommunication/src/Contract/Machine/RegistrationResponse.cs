/*
 * Registration reply holding a token pair plus the server's ids for this machine, read by
 * Newtonsoft.Json through the JsonProperty names. The policy_etag example shows the quote
 * characters kept as part of the string value.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    public class RegistrationResponse
    {
        /// <summary>
        /// Same APITokens type that AuthTokenStore.SetTokens accepts.
        /// </summary>
        [JsonProperty(PropertyName = "tokens")]
        public APITokens Tokens { get; set; }
        /// <summary>
        /// Null when the reply has no "this_machine" object.
        /// </summary>
        [JsonProperty(PropertyName = "this_machine")]
        public ThisResponse ThisMachine { get; set; }
    }

    /// <example>
    /// {
    ///     "id":"b2398b70-7ab9-4e99-a321-30a373f3fe9d",
    ///     "uuid":"27E2D4141E7B11E4BD1A4276B8BE1110",
    ///     "policy_etag": "\"12345\""
    /// }
    /// </example>
    public class ThisResponse
    {
        /// <example>b2398b70-7ab9-4e99-a321-30a373f3fe9d</example>
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        /// <example>27E2D4141E7B11E4BD1A4276B8BE1110</example>
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        /// <example>"\"12345\""</example>
        [JsonProperty(PropertyName = "policy_etag")]
        public string PolicyETag { get; set; }
    }
}
