/*
 * Checks that input parses as an IPv4 or IPv6 address and returns a message naming the address
 * family found.
 */
using System.Net;

namespace DrameRex.Business.Validation
{
    /// <summary>
    /// Validates incoming input for Ip4 and Ip6 addresses
    /// </summary>
    public class IPValidator : BaseValidator
    {
        /// <summary>
        /// Validates an incoming IP address
        /// </summary>
        /// <param name="input"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public override bool Validate(string input, out string message)
        {            
            IPAddress ipToTest = null;

            bool IsValidFormat = false;

            IsValidFormat = IPAddress.TryParse(input, out ipToTest);

            // The family appears under its enum name, for example InterNetwork or InterNetworkV6.
            // Null input fails to parse and is printed as empty quotes.
            message = IsValidFormat ? $"IP Address \"{input}\" is a valid {ipToTest.AddressFamily} address" : $"IP Address \"{input}\" is invalid";


            return IsValidFormat;
        }
    }
}
