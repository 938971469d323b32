namespace DrameRex.Domain.Enums
{
    /// <summary>
    /// Result of a OneView sign-in attempt.
    /// </summary>
    public enum OneViewLoginStatus
    {
        /// <summary>Signed in; a token is held.</summary>
        Complete,
        /// <summary>Sign-in failed.</summary>
        Error,
        /// <summary>A two-factor code is required; call again with it.</summary>
        Require2FA
    }
}
