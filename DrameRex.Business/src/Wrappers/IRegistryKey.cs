using Microsoft.Win32;

namespace DrameRex.Business.Wrappers
{
    /// <summary>
    /// Defines a simple wrapper around the Microsoft registry key
    /// </summary>
    public interface IRegistryKey
    {
        /// <summary>
        /// Name of the key
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Open a remote base key for inspection
        /// </summary>
        /// <param name="hive">Hive to use for scaning for key</param>
        /// <param name="machineName">Name of machine with the key</param>
        /// <param name="view">Registry view to use, 64/32 bit</param>
        /// <returns>A valid registry key if successful, null if not</returns>
        IRegistryKey OpenRemoteBaseKey(RegistryHive hive, string machineName, RegistryView view);

        /// <summary>
        /// Open a sub key of this key for inspection
        /// </summary>
        /// <param name="subKeyName">Name of the key to open for subkey</param>
        /// <returns>Valid registry key if successful, null if not</returns>
        IRegistryKey OpenSubKey(string subKeyName);
    }
}
