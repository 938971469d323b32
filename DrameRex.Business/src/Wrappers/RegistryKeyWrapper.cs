using Microsoft.Win32;

namespace DrameRex.Business.Wrappers
{
    #region Registry key wrapper =====================================================================================
    /// <summary>
    /// Wraps a <see cref="RegistryKey"/>. The parameterless instance holds no key and serves
    /// only to open remote base keys.
    /// </summary>
    public class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey key;

        #region Constructors
        /// <summary>
        /// Creates the wrapper used to open remote base keys.
        /// </summary>
        public RegistryKeyWrapper()
        {
        }

        /// <summary>
        /// Wraps an opened key.
        /// </summary>
        private RegistryKeyWrapper(RegistryKey key)
        {
            this.key = key;
        }
        #endregion

        #region IRegistryKey
        /// <summary>
        /// Full name of the wrapped key; null when no key is wrapped.
        /// </summary>
        public string Name => key?.Name;

        /// <summary>
        /// Opens hive on machineName in the given view. Throws when the remote registry cannot
        /// be reached.
        /// </summary>
        public IRegistryKey OpenRemoteBaseKey(RegistryHive hive, string machineName, RegistryView view)
        {
            return Wrap(RegistryKey.OpenRemoteBaseKey(hive, machineName, view));
        }

        /// <summary>
        /// Opens subKeyName read-only under the wrapped key; null when it does not exist.
        /// </summary>
        public IRegistryKey OpenSubKey(string subKeyName)
        {
            return Wrap(key?.OpenSubKey(subKeyName));
        }
        #endregion

        private static IRegistryKey Wrap(RegistryKey registryKey)
        {
            return registryKey == null ? null : new RegistryKeyWrapper(registryKey);
        }
    }
    #endregion
}
