using System;
using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// One entry of POST /api/v1/account/ad/machines: a directory computer and its OU.
    /// </summary>
    public class NebulaMachineGroupMapping
    {
        /// <summary>GUID of the computer object.</summary>
        [JsonProperty(PropertyName = "machine_object_id")]
        public Guid MachineObjectId { get; set; }

        /// <summary>GUID of the OU holding it.</summary>
        [JsonProperty(PropertyName = "ou_object_id")]
        public Guid OUObjectId { get; set; }
    }
}
