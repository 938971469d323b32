using Newtonsoft.Json;
using System;

namespace DrameRex.Migration.Dto
{
    public class TBL_Client
    {

        public Guid ID { get; set; }
        public string HostName { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public Guid PolicyID { get; set; }
        public string PolicyName { get; set; }
        public Guid GroupID { get; set; }
        /// <summary>
        /// Left out of JSON so a client stored inside a StorageGroup does not serialize its group
        /// again.
        /// </summary>
        [JsonIgnore]
        public TBL_ClientGroup Group { get; set; }
    }
}
