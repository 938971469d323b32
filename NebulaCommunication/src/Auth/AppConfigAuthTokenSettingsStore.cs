/*
 * Reads and writes string key-value pairs in the appSettings section of the running executable's
 * configuration file, which each call opens fresh with ConfigurationUserLevel.None. Save merges
 * the given pairs into the file and leaves other keys alone. Load returns every appSettings entry,
 * not only the token keys. Both methods log any failure and rethrow it, so callers still see the
 * original exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Common.Logging;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// Persists the token settings in the application configuration file
    /// </summary>
    public class AppConfigAuthTokenSettingsStore : IAuthTokenSettingsStore
    {
        private static readonly ILog logger = LogManager.GetLogger("NebCommSettingsStore");

        public void Save(Dictionary<string, string> settings)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                foreach (KeyValuePair<string, string> setting in settings)
                {
                    // An existing key is removed first so that the key ends up holding only the
                    // new value.
                    if (config.AppSettings.Settings[setting.Key] != null)
                    {
                        config.AppSettings.Settings.Remove(setting.Key);
                    }
                    config.AppSettings.Settings.Add(setting.Key, setting.Value);
                }
                // Nothing reaches disk until this call, so an exception thrown inside the loop
                // leaves the file unchanged.
                config.Save();
            }
            catch (Exception ex)
            {
                logger.Error("Error saving settings to default nebula communications store", ex);
                throw;
            }
        }

        public Dictionary<string, string> Load()
        {
            Dictionary<string, string> settings = null;
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;
                settings = config.AppSettings.Settings.AllKeys.ToDictionary(key => key, key => appSettings[key].Value);
            }
            catch (Exception ex)
            {
                logger.Error("Error loading settings from default nebula communications store", ex);
                throw;
            }
            return settings;
        }
    }
}
