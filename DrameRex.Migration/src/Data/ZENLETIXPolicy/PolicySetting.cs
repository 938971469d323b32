using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// General scan and reporting settings of a policy.
    /// </summary>
    [Serializable()]
    public class PolicySetting
    {
        public Boolean IsCloseIE { set; get; }
        public Boolean IsSaveLogFile { get; set; }
        public Boolean IsReportStatistics { set; get; }
        public Boolean IsCreateContextMenu { set; get; }
        public Boolean IsOpenLogFile { get; set; }

        /// <summary>
        /// 当病毒库过期时提示
        /// </summary>
        public Boolean IsWarnWhenDBOutdated { set; get; }
        /// <summary>
        /// 超过多少天算太老
        /// </summary>
        public byte WarnDays { set; get; }
        public Boolean IsScanMemoryObjects { get; set; }
        public Boolean IsScanStartupObject { get; set; }
        public Boolean IsScanRegistryObjects { get; set; }

        public Boolean IsScanFileSystem { get; set; }
        public Boolean IsScanExtraObjects { get; set; }
        public Boolean IsEnableHeuristicsEngine { get; set; }
        public Boolean IsEnableScanArchive { get; set; }
        /// <summary>
        /// Stored as bytes, so these codes, like WarnDays, range from 0 to 255.
        /// </summary>
        public byte ActionForPUP { set; get; }
        public byte ActionForPUM { set; get; }
        public byte ActionForP2P { set; get; }
        /// <summary>
        /// Free text, not checked against any set of languages here.
        /// </summary>
        public String Language { set; get; }
    }
}
