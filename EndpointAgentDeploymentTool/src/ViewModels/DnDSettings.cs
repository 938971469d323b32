/*
 * Exposes four persisted application settings through IDnDSettings, reading and writing
 * Settings.Default under one static lock shared by all instances. A setter saves the settings only
 * when the new value differs from the stored one, so each real change is persisted at once.
 */
using System.Windows;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Properties;
using Settings = EndpointAgentDeploymentTool.Properties.Settings;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class DnDSettings : IDnDSettings
    {
        /// <summary>
        /// Static, so every DnDSettings instance locks on the same object.
        /// </summary>
        private static object syncObject = new object();

        public string MacInstallerVersion 
        { 
            get
            {
                lock (syncObject)
                {
                    return Settings.Default.MacInstallerVersion;
                }
            }

            set
            {
                lock (syncObject)
                {
                    // Reads through the getter, which takes the same lock again; Monitor locks are
                    // reentrant, so this nested acquire on the same thread does not block.
                    if (value != MacInstallerVersion)
                    {
                        Settings.Default.MacInstallerVersion = value;
                        // Save runs inside the lock, so another thread's read or write waits until
                        // saving finishes.
                        Settings.Default.Save();
                    }
                }
            }
        }

        public string MsiInstallerVersion
        {
            get
            {
                lock (syncObject)
                {
                    return Settings.Default.MsiInstallerVersion;
                }
            }

            set
            {
                lock (syncObject)
                {
                    if (value != MsiInstallerVersion)
                    {
                        Settings.Default.MsiInstallerVersion = value;
                        Settings.Default.Save();
                    }
                }
            }
        }

        public string MsiInstallerXPVersion
        {
            get
            {
                lock (syncObject)
                {
                    return Settings.Default.MsiInstallerXPVersion;
                }
            }

            set
            {
                lock (syncObject)
                {
                    if (value != MsiInstallerXPVersion)
                    {
                        Settings.Default.MsiInstallerXPVersion = value;
                        Settings.Default.Save();
                    }
                }
            }
        }

        public string LastAccountId
        {
            get
            {
                lock (syncObject)
                {
                    return Settings.Default.LastAccountId;
                }
            }

            set
            {
                lock (syncObject)
                {
                    // Ordinal string comparison, so a value that differs only in letter case
                    // counts as a change and is saved.
                    if (value != LastAccountId)
                    {
                        Settings.Default.LastAccountId = value;
                        Settings.Default.Save();
                    }
                }
            }
        }
    }
}
