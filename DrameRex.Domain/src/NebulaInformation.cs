using System.Security;

namespace DrameRex.Domain
{
    /// <summary>
    /// Console address and the user's credentials.
    /// </summary>
    public class NebulaInformation
    {
        /// <summary>Console address.</summary>
        public string Uri { get; set; }

        /// <summary>User name (e-mail).</summary>
        public string Username { get; set; }

        /// <summary>Password.</summary>
        public SecureString Password { get; set; }
    }
}
