using System;

using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
    /**
     * Api response indicating authorized access.
     */
    public class APIToken
    {
        /** The authorization token to use as a header. */
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }

        /** The expiry date of the token. */
        [JsonProperty(PropertyName = "expiration")]
        public DateTime Expiration { get; set; } 

        /// <summary>
        /// Checks to see whether the token is still valid relative to local time
        /// </summary>
        /// <returns>true if still valid.</returns>
        public bool IsValid()
        {
            //ensure we thread safe this by checking both fiends under the same lock
            lock (this)
            {
                // Expiration is compared with UtcNow, so it must hold a UTC time. A blank token
                // counts as invalid even before it expires.
                return ((DateTime.UtcNow) < Expiration && !string.IsNullOrWhiteSpace(Token));
            }
        }
    }
}
