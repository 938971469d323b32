using DrameRex.Migration.Data.ZENLETIXPolicy.Enums;
using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Service start type and recovery steps; the actions array stays null unless set.
    /// </summary>
    [Serializable()]
    public class ServiceStartUpSettings
    {
        public ServiceStartupType StartUpType { set; get; }
        public Boolean RecoveryEnabled { set; get; }    
        public ServiceFailureAction[] ServiceFailureActions { set; get; }
    }
}
