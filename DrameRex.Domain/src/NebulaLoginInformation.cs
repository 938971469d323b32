using DrameRex.Domain.Enums;

namespace DrameRex.Domain
{
    /// <summary>
    /// The signed-in console user.
    /// </summary>
    public class NebulaLoginInformation
    {
        /// <summary>Display name.</summary>
        public string DisplayName { get; set; }

        /// <summary>E-mail.</summary>
        public string Email { get; set; }

        /// <summary>Role.</summary>
        public UserRoles Role { get; set; }
    }
}
