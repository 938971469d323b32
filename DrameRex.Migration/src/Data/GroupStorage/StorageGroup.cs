using DrameRex.Migration.Dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameRex.Migration.Data.GroupStorage
{
    /// <summary>
    /// JSON record of one group for storage, with snake_case keys and its endpoints.
    /// </summary>
    public class StorageGroup
    {
        [JsonProperty("group_name")]
        public string GroupName { get; private set; }

        [JsonProperty("id")]
        public Guid ID { get; private set; }

        [JsonProperty("pid")]
        public Guid PID { get; private set; }

        [JsonProperty("group_type")]
        public string GroupType { get; private set; }

        [JsonProperty("clients")]
        public IEnumerable<TBL_Client> Clients { get; private set; }

        public StorageGroup(TBL_ClientGroup baseGroup)
        {
            // Takes the display name, so domain groups are stored with the suffix.
            this.GroupName = baseGroup.GroupName;
            this.ID = baseGroup.ID;
            this.PID = baseGroup.PID;
            this.GroupType = baseGroup.GroupType;
            // Only direct ClientCollection children contribute, not subgroups. The query is lazy,
            // so it reads Children at serialization time.
            this.Clients = (baseGroup.Children.Where(c => c is ClientCollection).SelectMany(c => (c as ClientCollection).Clients));
        }
    }
}
