using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// Sources for signature updates: several independent flags, each with its own path or URL and
    /// check interval.
    /// </summary>
    [Serializable]
    public class SignatureUpdater
    {
        public Boolean IsFromUserDefinedPath { get; set; }
        public Boolean IsFromMEEServer { get; set; }
        public Boolean IsFromInternet { get; set; }
        public Boolean IsCustomizedURL { get; set; }
        public string PrimaryURL { get; set; }
        public string SecondaryURL { get; set; }
        public Boolean IsFromShareNetwork { get; set; }
        public string ShareNetwork { get; set; }
        public string UserDefinedPath { get; set; }
        public Byte[] EncryptedSetting { get; set; }
        public int CheckMEEInterval { get; set; }
        public int CheckInternetInterval { get; set; }
        public int CheckInternetIntervalDirectly { get; set; }
        /// <summary>
        /// The unit for the direct internet interval is kept as text beside the number.
        /// </summary>
        public string CheckInternetUnitDirectly { get; set; }
        public int CheckUserDefinedPathInterval { get; set; }
    }
}
