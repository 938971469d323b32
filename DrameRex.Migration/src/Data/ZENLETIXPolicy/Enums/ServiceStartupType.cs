namespace DrameRex.Migration.Data.ZENLETIXPolicy.Enums
{
    /// <summary>
    /// Start type of the protection service in a policy.
    /// </summary>
    public enum ServiceStartupType
    {
        Automatic,
        Manual,
        Disabled
    }
}
