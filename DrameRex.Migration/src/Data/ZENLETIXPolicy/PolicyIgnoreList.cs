using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Holds a list as plain text and as encrypted bytes; either may be null.
    /// </summary>
    [Serializable]
    public class PolicyIgnoreList
    {
        public String PlainText { get; set; }
        public byte[] EncryptedText { get; set; }
    }
}
