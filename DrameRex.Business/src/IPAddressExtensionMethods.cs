namespace DrameRex.Business
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Extension methods on the IPAddress class.
    /// </summary>
    public static class IPAddressExtensionMethods
    {
        /// <summary>
        /// Converts the ip address to uint.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationException">ipAddress</exception>
        public static uint ConvertIPAddressToUint(this IPAddress value)
        {
            if (value == null)
            {
                // A null address throws ApplicationException, not ArgumentNullException.
                throw new ApplicationException("ipAddress");
            }

            byte[] bytes = value.GetAddressBytes();
            if (bytes == null || bytes.Length < 1)
            {
                return 0;
            }
            return ((uint)(bytes[3] << 24)) + ((uint)(bytes[2] << 16)) + ((uint)(bytes[1] << 8)) + bytes[0];
        }

        /// <summary>
        /// Changes the IP address to a safe string - for ex for IP V6
        /// </summary>
        /// <param name="ip">The ip.</param>
        /// <returns></returns>
        public static string ToIP6SafeString(this IPAddress ip)
        {
            if (ip == null)
            {
                return null;
            }

            string ipAddress = ip.ToString();

            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Colons and the scope sign are replaced so the text works as a host name:
                // fe80::1%4 becomes fe80--1s4.ipv6-literal.net.
                ipAddress = ipAddress.Replace(":", "-").Replace("%", "s");
                ipAddress += ".ipv6-literal.net";
            }

            return ipAddress;
        }

    }
}
