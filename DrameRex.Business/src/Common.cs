using System;
using System.IO;
using Common.Logging;
using NebulaCommunication.Contract;

namespace DrameRex.Business
{
    /// <summary>
    /// Common functions that can be easily referenced anywhere within the DrameRex.Business namespace.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Shared logger for the static helpers below; warnings from SafeFileDelete go here.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger("Common");

        /// <summary>
        /// The minimum drive space megabytes.
        /// </summary>
        public static readonly decimal MinimumDriveSpaceMegaBytes = 256;
        /// <summary>
        /// These three fields start null and are filled on first read. An empty value sends the
        /// getter back to the default path.
        /// </summary>
        private static string _logDirectory;
        private static string _msiLogDirectory;
        private static string _remotePushInstallDirectory;

        /// <summary>
        /// Safes the file delete.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>If the operation was successful</returns>
        /// <remarks>
        /// MSDN: "If the file to be deleted does not exist, no exception is thrown.".
        /// </remarks>
        public static bool SafeFileDelete(string fileName)
        {
            // Every exception is caught, including one for a null or empty name, so callers get
            // false and never a throw. A file that is already gone counts as success.
            try
            {
                File.Delete(fileName);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn(string.Format("Unable to delete the file {0}: {1}", fileName, e));
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the log directory.
        /// </summary>
        /// <value>
        /// The log directory.
        /// </value>
        public static string LogDirectory
        {
            get
            {
                //check if logDirectory has been set and create it if need be.
                if (string.IsNullOrEmpty(_logDirectory))
                {
                    // The default sits under the machine-wide application data folder, so all
                    // users share it.
                    var localAppDataPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        GlobalStrings.ProgramDataDirectoryName);
                    _logDirectory = System.IO.Path.Combine(localAppDataPath, GlobalStrings.LogDirectoryName);

                    if (!Directory.Exists(_logDirectory))
                    {
                        Directory.CreateDirectory(_logDirectory);
                    }
                }
                return _logDirectory;
            }
            // The directory is created before the field is stored, so a path that cannot be
            // created throws and leaves the previous value in place. A null or empty value throws
            // from CreateDirectory and can never be set.
            set
            {
                //set the log directory, but first check if it exists and create it if need be.
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
                _logDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets the MSI log directory.
        /// </summary>
        /// <value>
        /// The MSI log directory.
        /// </value>
        public static string MSILogDirectory
        {
            get
            {
                //check if the MSI log directory has been set and create it if need be.
                if (string.IsNullOrEmpty(_msiLogDirectory))
                {
                    // Built from LogDirectory as it is at first read. Once cached, it does not
                    // follow later changes to LogDirectory.
                    _msiLogDirectory = System.IO.Path.Combine(LogDirectory, GlobalStrings.MSILogDirectoryName);

                    if (!Directory.Exists(_msiLogDirectory))
                    {
                        Directory.CreateDirectory(_msiLogDirectory);
                    }
                }
                return _msiLogDirectory;
            }
            set
            {
                //set the log directory, but first check if it exists and create it if need be.
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
                _msiLogDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets the remote push install directory.
        /// </summary>
        /// <value>
        /// The remote push install directory.
        /// </value>
        public static string RemotePushInstallDirectory
        {
            get
            {
                //check if the remote push directory has been set and create it if need be.
                if (string.IsNullOrEmpty(_remotePushInstallDirectory))
                {
                    // Same root as LogDirectory, but a sibling folder under it rather than a child
                    // of the log folder.
                    var localAppDataPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        GlobalStrings.ProgramDataDirectoryName);
                    _remotePushInstallDirectory = System.IO.Path.Combine(localAppDataPath, GlobalStrings.RemotePushDirectoryName);

                    if (!Directory.Exists(_remotePushInstallDirectory))
                    {
                        Directory.CreateDirectory(_remotePushInstallDirectory);
                    }
                }
                return _remotePushInstallDirectory;
            }
            set
            {
                //set the remote push directory, but first check if it exists and create it if need be.
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
                _remotePushInstallDirectory = value;
            }
        }

        /// <summary>
        /// Gets the name of the installer being used.
        /// </summary>
        /// <param name="thisEnum">The this enum.</param>
        /// <returns></returns>
        public static string InstallerName(this InstallerStatusTypeEnum thisEnum)
        {
            // Only kinds that have a file name are mapped. win_web, x64_msi and any other
            // value return null, so callers must check before building a path.
            switch (thisEnum)
            {
                case InstallerStatusTypeEnum.win_msi:
                    return GlobalStrings.MSIInstaller;
                case InstallerStatusTypeEnum.win_full:
                    return GlobalStrings.BootStrapperFull;
                case InstallerStatusTypeEnum.win_xp_msi:
                    return GlobalStrings.MSIInstallerXP;
                case InstallerStatusTypeEnum.win_xp_full:
                    return GlobalStrings.BootStrapperFullXP;
                case InstallerStatusTypeEnum.mac_os:
                    return GlobalStrings.BootstrapperMac;
                default:
                    return null;
            }
        }

        /// <summary>
        /// To the friendly name.
        /// </summary>
        /// <param name="installerTypeEnum">The installer type enum.</param>
        /// <returns></returns>
        public static string ToFriendlyName(this InstallerStatusTypeEnum installerTypeEnum)
        {
            // Never returns null: an unlisted kind falls back to the enum member's name.
            switch (installerTypeEnum)
            {
                case InstallerStatusTypeEnum.win_msi:
                    return "32-bit Endpoint Agent Installer Only";
                case InstallerStatusTypeEnum.win_full:
                    return "Endpoint Agent Installer and System Prerequisites";
                case InstallerStatusTypeEnum.win_web:
                    return "Endpoint Agent Installer with Web Downloader";
                case InstallerStatusTypeEnum.win_xp_msi:
                    return "Windows XP/2003 32-bit Endpoint Agent Installer Only";
                case InstallerStatusTypeEnum.win_xp_full:
                    return "Windows XP/2003 Endpoint Agent Installer and System Prerequisites";
                case InstallerStatusTypeEnum.mac_os:
                    return "Mac OS Endpoing Agent Installer";
                case InstallerStatusTypeEnum.x64_msi:
                    return "64-bit Endpoint Agent Installer Only";
                default:
                    return installerTypeEnum.ToString();
            }
        }
    }

}
