using System;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// One schedule entry. SettingType, Frequency, StartTime and ScanType are free text, so their
    /// values and time format are not checked here.
    /// </summary>
    [Serializable]
    public class ScanAndUpdateSetting
    {
        public string SettingType { get; set; }
        public string Frequency { get; set; }
        public string StartTime { get; set; }
        public string ScanType { get; set; }
        public int RecoverInterval { get; set; }
        public int RepeatInterval { get; set; }
        public bool IsWakeComputer { get; set; }
        public bool IsAutoRemoveThreads { get; set; }
        public bool IsPerformScanSilently { get; set; }
        public bool IsTerminateProgram { get; set; }
        public bool IsSaveLogFile { get; set; }
        public bool IsRestartComputer { get; set; }
        public bool IsShowTooltip { get; set; }
        public bool IsRunFlashScan { get; set; }
    }
}
