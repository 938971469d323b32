using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Proxy settings; Port is kept as text, so no numeric range is checked here.
    /// </summary>
    [Serializable()]
    public class PolicyProxyServerInfo
    {
        public Boolean IsUseProxyServer { get; set; }
        public String Address { get; set; }
        public String Port { get; set; }
        public Boolean IsNeedAuthentication { get; set; }
        public String UserName { get; set; }
        public String Password { get; set; }
    }
}
