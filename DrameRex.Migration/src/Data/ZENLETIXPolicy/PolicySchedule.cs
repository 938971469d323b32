using System;
using System.Collections.Generic;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Scan and update schedule entries; the list has no initializer and stays null when the policy
    /// has none.
    /// </summary>
    [Serializable]
    public class PolicySchedule
    {
        public List<ScanAndUpdateSetting> ScheduleList { get; set; }
    }
}
