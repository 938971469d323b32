using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Protection switches of a policy; any field absent from the stored data stays false or 0.
    /// </summary>
    [Serializable]
    public class PolicyProtection
    {
        public Boolean IsEnabledProtection { set; get; }
        public Boolean IsStartProtection { set; get; }
        public Boolean IsStartFileBlock { set; get; }
        public Boolean IsStartWebSiteBlock { set; get; }
        public Boolean IsShowTooltip { set; get; }
        public Boolean IsShowTooltipWhenFileBlock { set; get; }
        public Boolean IsSilentMode { set; get; }
        public Boolean IsLimitedUserMode { set; get; }
        public Boolean IsAutoQuarantine { set; get; }
        public Boolean IsDisableWebsiteBlocking { set; get; }
        public Boolean IsStartupDelay { set; get; }
        /// <summary>
        /// Only a number of seconds; no link to IsStartupDelay is enforced in this class.
        /// </summary>
        public int StartupDelaySeconds { get; set; }
    }
}
