using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// A OneView customer (a console site).
    /// </summary>
    public class OneViewCustomer
    {
        /// <summary>Customer id.</summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>Company name.</summary>
        [JsonProperty(PropertyName = "company_name")]
        public string CompanyName { get; set; }

        /// <summary>Contact's full name.</summary>
        [JsonProperty(PropertyName = "full_name")]
        public string FullName { get; set; }

        /// <summary>Contact's e-mail.</summary>
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
    }
}
