using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    [Serializable()]
    public class ApplicationName
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public string ShieldType { get; set; }
        public string ProfileType { get; set; }
    }
}
