/*
 * Registration request body, serialized with Newtonsoft.Json under the snake_case names in each
 * JsonProperty attribute. Three identifier fields are mapped: "uuid" to MachineId, "id" to
 * NebulaMachineId and "machine_object_id" to AdObjectId, while "requested_group_id" carries
 * RequestedGroupId. All properties are plain settable strings with no checks.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    /// <example>
    /// {
    ///     "uuid":"27E2D4141E7B11E4BD1A4276B8BE1110",
    ///     "name":"SOMETHINGHERE",
    ///     "id":"b2398b70-7ab9-4e99-a321-30a373f3fe9d",
    ///     "requested_group_id":"2398b70",
    ///     "machine_object_id":"5275ADB5-1E7B-11E4-BD1A-4276B8BE1110"
    /// }
    /// </example>
    public class RegistrationRequest
    {
        /// <summary>
        /// account_token is absent from the example JSON above, while every other property appears
        /// there.
        /// </summary>
        [JsonProperty(PropertyName = "account_token")]
        public string AccountToken { get; set; }
        /// <example>27E2D4141E7B11E4BD1A4276B8BE1110</example>
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        /// <example>SOMETHINGHERE</example>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <example>b2398b70-7ab9-4e99-a321-30a373f3fe9d</example>
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        /// <example>5275ADB5-1E7B-11E4-BD1A-4276B8BE1110</example>
        [JsonProperty(PropertyName = "machine_object_id")]
        public string AdObjectId { get; set; }
        /// <example>2398b70</example>
        [JsonProperty(PropertyName = "requested_group_id")]
        public string RequestedGroupId { get; set; }
    }
}
