using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Program update settings; ProxyServer is a nested object and stays null unless the stored
    /// policy has one.
    /// </summary>
    [Serializable()]
    public class PolicyUpdater
    {
        public Boolean IsAutoCheck { get; set; }
        public int CheckInterval { get; set; }
        public Boolean IsDownloadProgram { get; set; }
        public Boolean NotifyProgramUpdate { get; set; }
        public Boolean GetNewsFromInternet { get; set; }
        public PolicyProxyServerInfo ProxyServer { get; set; }
        public Boolean UseIEProxy { get; set; }
        /// <summary>
        /// 以分钟为单位
        /// </summary>
        public int PreviousManualCheckInterval { get; set; }
    }
}
