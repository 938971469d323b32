using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of OneView api/v1/customers.
    /// </summary>
    public class OneViewSite
    {
        /// <summary>The customers (sites).</summary>
        [JsonProperty(PropertyName = "customers")]
        public List<OneViewCustomer> Customers { get; set; }
    }
}
