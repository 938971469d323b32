using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// One recovery step for the service: an action code plus a wait in minutes.
    /// </summary>
    [Serializable()]
    public class ServiceFailureAction
    {
        public uint ActionType { get; set; }
        public int RetryMinutes { get; set; }
    }
}
