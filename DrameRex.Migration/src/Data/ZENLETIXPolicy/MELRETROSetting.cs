using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Policy block with an on/off switch and its own exclusion list.
    /// </summary>
    [Serializable()]
    public class MELRETROSetting
    {
        /// <summary>
        /// 監控勒索病毒
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// 排除名單
        /// </summary>
        public PolicyIgnoreList ExclusionList { get; set; }
    }
}
