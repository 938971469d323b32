using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Full policy as held by the old console; each settings block is a nested object and stays
    /// null unless set.
    /// </summary>
    [Serializable]
    public class ZENLETIXPolicy
    {
        public Guid x_ID { set; get; }
        public String Name { set; get; }
        public Boolean IsEnabled { set; get; }
        public int Priority { set; get; }
        public int x_Version { set; get; }
        /// <summary>
        /// Nullable, so a policy with no recorded change keeps null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? x_LastModificationTime { set; get; }
        public string x_LastModificationPerson { set; get; }
    
        public PolicySetting Setting { set; get; }
        public PolicyProtection Protection { set; get; }
        public PolicySchedule Schedule { set; get; }
        public PolicyUpdater Updater { set; get; }
        public SignatureUpdater SignatureUpdater { set; get; }
        /// <summary>
        /// IgnoreList and ExclusionList are separate lists of the same type; MELRETROSetting
        /// carries a third.
        /// </summary>
        public PolicyIgnoreList IgnoreList { set; get; }
        public CYRETORSetting CYRETORSetting { set; get; }
        public PolicyIgnoreList ExclusionList { set; get; }
        public ServiceStartUpSettings ServiceStartUpSettings { set; get; }
        public MELRETROSetting MELRETROSetting { set; get; }
        public ZENLETIXPolicy()
        {
        }

        public ZENLETIXPolicy(string policyContent)
        {

        }

        public static ZENLETIXPolicy Parse(string policyContent)
        {
            return new ZENLETIXPolicy();
        }

        public static bool TryParse(string policyContent, out ZENLETIXPolicy policy)
        {
            policy = null;
            return false;
        }
    }
}
