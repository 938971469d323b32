/*
 * Carries one posted result: the job and schedule it belongs to, its ResultType and a string
 * payload.
 */
namespace BribeTro
{
    public class Results
    {
        public string job_id { get; set; }
        public string schedule_id { get; set; }
        public string schedule_etag { get; set; }
        /// <summary>
        /// Defaults to UNKNOWN_RESULT_TYPE, the enum's 0 value, when never set.
        /// </summary>
        public ResultType type { get; set; }
        public string data { get; set; }
    }
}
