using System;
using System.Linq;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// CYRETOR block of a policy. The parameterless constructor leaves the submit flags null; they
    /// get defaults from the bool constructor or after deserialization.
    /// </summary>
    [Serializable()]
    public class CYRETORSetting
    {
        public CYRETORSetting()
        {
            EnableAutomaticSoftwareUpgrades = false;
            LogProtectionEvents = false;
            ShowNotificationBallons = false; // Show tray notification off
        }

        public CYRETORSetting(bool withDefaults) : this()
        {
            if (withDefaults)
                InitializeDefaults();
        }

        /// <summary>
        /// Fills only values that are still unset, so a stored false is kept and only missing flags
        /// become true.
        /// </summary>
        private void InitializeDefaults()
        {
            // Initialize only if we have not initialized before - in case our default changes someday.
            if (!SubmitDriveByExploitUrls.HasValue)
                SubmitDriveByExploitUrls = true;
            if (!SubmitDriveByExploitPayloads.HasValue)
                SubmitDriveByExploitPayloads = true;
            if (!SubmitFileFormatExploitFiles.HasValue)
                SubmitFileFormatExploitFiles = true;
            // An existing Techniques object is kept here; its own deserialization callback fills
            // its defaults.
            if (Techniques == null)
                Techniques = new CYRETORTechniqueSettings(true);
        }

        /// <summary>
        /// Runs once a serializer that honours OnDeserialized has filled the object, so policies
        /// lacking these fields receive the same defaults as new ones.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void InitializeDefaults(System.Runtime.Serialization.StreamingContext context)
        {
            this.InitializeDefaults();
        }

        /// <summary>
        /// 功能开关
        /// </summary>
        public bool IsEnableProtection { get; set; }

        /// <summary>
        /// 是否不提示操作
        /// </summary>
        public bool IsNoMsgBox { get; set; }

        /// <summary>
        /// 是否不显示图形界面
        /// </summary>
        public bool IsNoGUI { get; set; }

        /// <summary>
        /// 是否为程序设置自动检查
        /// </summary>
        public bool EnableAutomaticSoftwareUpgrades { get; set; }

        /// <summary>
        /// 启用程序的防护功能日志
        /// </summary>
        public bool LogProtectionEvents { get; set; }

        /// <summary>
        /// 启用程序的防护功能提示
        /// </summary>
        public bool ShowNotificationBallons { get; set; }

        /// <summary>
        /// 提交恶意漏洞页
        /// </summary>
        public Nullable<bool> SubmitDriveByExploitUrls { get; set; } // We have to clarify that our default values will be different from c# defaults

        /// <summary>
        /// 提交恶意样本文件
        /// </summary>
        public Nullable<bool> SubmitDriveByExploitPayloads { get; set; }

        /// <summary>
        /// 提交攻击文档样本的文件
        /// </summary>
        public Nullable<bool> SubmitFileFormatExploitFiles { get; set; }

        /// <summary>
        /// 保护程式設定
        /// </summary>
        public ApplicationName[] Shields { get; set; }

        /// <summary>
        /// 技術
        /// </summary>
        public CYRETORTechniqueSettings Techniques { get; set; }
    }
}
