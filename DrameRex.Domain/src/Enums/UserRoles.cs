namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// Console user roles, parsed from the role name the console sends at sign-in.
    /// </summary>
    public enum UserRoles
    {
        /// <summary>Account administrator.</summary>
        Admin,
        /// <summary>Administrator over several accounts.</summary>
        SuperAdmin,
        /// <summary>User who may only read; the tool refuses it.</summary>
        ReadOnlyUser
    }
}
