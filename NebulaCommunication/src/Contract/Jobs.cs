using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
    /// <summary>
    /// Query object containing paging for API calls for use when using iteration.
    /// </summary>
    public class PagingParamsQuery
    {
        /// <summary>
        /// The index at which to start pagination.
        /// </summary>
        [JsonProperty(PropertyName = "start_index")]
        public uint StartIndex { get; set; }

        /// <summary>
        /// The number of results to return.
        /// </summary>
        [JsonProperty(PropertyName = "page_size")]
        public uint PageSize { get; set; }

        /// <summary>
        /// Filter after time stamp.
        /// </summary>
        [JsonProperty(PropertyName = "since")]
        public System.DateTime? Since { get; set; }
    }

    /// <summary>
    /// Public job results containing public properties.
    /// </summary>
    public class NebulaJob
    {
        /// <summary>
        /// The job ID.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id;

        /// <summary>
        /// The status of a job.
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        public JobStatus Status;

        /// <summary>
        /// The command.
        /// </summary>
        [JsonProperty(PropertyName = "command")]
        public string Command;

        /// <summary>
        /// THe data.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public string Data;
    }
}
