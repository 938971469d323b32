/*
 * Shape of a machine sync reply, deserialized with Newtonsoft.Json using the snake_case names in
 * each JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    public class MachineSyncResponse
    {
        /// <summary>
        /// A missing "jobs" field leaves this null rather than an empty array.
        /// </summary>
        [JsonProperty(PropertyName = "jobs")]
        public NebulaJob[] Jobs { get; set; }
        /// <example>12345</example>
        [JsonProperty(PropertyName = "polling_interval_seconds")]
        public int PollingIntervalSeconds { get; set; }
        /// <example>12345</example>
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        /// <summary>
        /// "uuid" maps to MachineId while "id" maps to NebulaMachineId, the same pairing used in
        /// the registration types.
        /// </summary>
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        [JsonProperty(PropertyName = "policy_etag")]
        public string PolicyETag { get; set; }
        /// <summary>
        /// Holds the "schedules" array as Schedule objects.
        /// </summary>
        [JsonProperty(PropertyName = "schedules")]
        public Schedule[] ScheduleEtags { get; set; }
        [JsonProperty(PropertyName = "boomerang_endpoint")]
        public string BoomerangEndpoint { get; set; }
        [JsonProperty(PropertyName = "license_key")]
        public string LicenseKey { get; set; }
        /// <summary>
        /// Nullable, so an absent "marked_for_deletion" field reads as null, which is distinct from
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "marked_for_deletion")]
        public bool? Uninstall { get; set; }
        /// <example>b2398b70-7ab9-4e99-a321-30a373f3fe9d</example>
        [JsonProperty(PropertyName = "account_id")]
        public string AccountId { get; set; }
        /// <example>b2398b70-7ab9-4e99-a321-30a373f3fe9d</example>
        [JsonProperty(PropertyName = "group_id")]
        public string GroupId { get; set; }
        /// <example>b2398b70-7ab9-4e99-a321-30a373f3fe9d</example>
        [JsonProperty(PropertyName = "policy_id")]
        public string PolicyId { get; set; }
    }
}
