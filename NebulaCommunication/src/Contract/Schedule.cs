using System;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
    /// <summary>
    /// Schedules, used to ensure that a task interval is kept ongoing since the client is not awake 24/7
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// Id of the schedule
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Friendly name of the schedule
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The command to execute on  client
        /// </summary>
        [JsonProperty(PropertyName = "command")]
        public string Command { get; set; }

        /// <summary>
        /// Data to send with the request
        /// </summary>
        [JsonProperty(PropertyName = "command_data")]
        public string Data { get; set; }

        /// <summary>
        /// The recurrence of the schedule
        /// </summary>
        [JsonProperty(PropertyName = "rrule")]
        public string RRule { get; set; }

        /// <summary>
        /// ETag header of when the schedule last changed
        /// </summary>
        [JsonProperty(PropertyName = "etag")]
        public string Etag { get; set; }


        /// <summary>
        /// Two schedules are equal when both Id and Etag match, so a new Etag marks the same
        /// schedule as changed. Objects that are not a Schedule fall back to base equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var schedule = obj as Schedule;

            if (schedule != null)
            {
                return Id == schedule.Id && Etag == schedule.Etag;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Uses the same fields as Equals, so equal schedules hash alike. A null field is simply
        /// left out of the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 7;
            if (Id != null)
            {
                hash += Id.GetHashCode();
            }

            if (Etag != null)
            {
                hash = hash * 7 + Etag.GetHashCode();
            }
            return hash;
        }
    }
}
