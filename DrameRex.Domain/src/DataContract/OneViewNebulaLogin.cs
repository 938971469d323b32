using DrameRex.Domain.Enums;
using NebulaCommunication.Contract;
using Newtonsoft.Json;

namespace DrameRex.Domain.DataContract
{
    /// <summary>
    /// Answer of OneView api/v1/nebula/getSiteUserToken/{customerId}: a console sign-in for the site.
    /// </summary>
    public class OneViewNebulaLogin
    {
        /// <summary>Console tokens.</summary>
        [JsonProperty(PropertyName = "tokens")]
        public APITokens Tokens { get; set; }

        /// <summary>Display name.</summary>
        [JsonProperty(PropertyName = "display_name")]
        public string DisplayName { get; set; }

        /// <summary>Role in the console.</summary>
        [JsonProperty(PropertyName = "role")]
        public UserRoles Role { get; set; }

        /// <summary>Console account id.</summary>
        [JsonProperty(PropertyName = "account_id")]
        public string AccountId { get; set; }
    }
}
