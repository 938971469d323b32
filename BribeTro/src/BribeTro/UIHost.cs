/*
 * Declares the contracts between the host engine and its plugins. The engine exposes folders,
 * encryption, machine queries, proxy settings and methods for posting results, events and
 * schedules. A plugin comes from an IEAPluginLoader, is initialized with the engine and a JSON
 * policy, then takes commands. UninstallCleanup runs before Stop, and Stop runs before the
 * plugin's domain is destroyed. Enums name result kinds, plugin states and stream types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

namespace BribeTro
{
    public interface IEAEngine
    {
        string DataFolder { get; }
        string RootFolder { get; }
        string PluginFolder { get; }
        IEncryption Encryptor { get; }
        IMachine Machine { get; }
        SettingsProxy ProxySettings { get; }
        string MachineId { get; }
        /// <summary>
        /// The synchronous Post methods return a string, while the Async variants return nothing,
        /// so their callers get no response back.
        /// </summary>
        string PostResultsToNebula(CommandContext context, ResultType type, string jsonResults);
        string PostToNebula(string url, string jsonResults);
        void PostResultsToNebulaAsync(CommandContext context, ResultType type, string jsonResults);
        void PostToNebulaAsync(string url,string jsonResults);
        /// <summary>
        /// Notifies about plugin exiting. No further operation allowed.
        /// </summary>
        void PluginUnloading(string name);
        /// <summary>
        /// Logs events to the nebula server. Used to send stream data & status data as well.
        /// </summary>
        void NebulaEvent(string eventName);
        void NebulaEvent(string eventName,NebulaEventStatus status);
        /// <summary>
        /// Takes the registering plugin itself as source, alongside the schedule id, recurrence
        /// text, command name and its JSON parameters.
        /// </summary>
        void AddSchedule(IEAPlugin source,string scheduleId, string scheduleRecurrence, string command, string jsonCommandParams);
    }

    public interface IEAPlugin
    {
        IEnumerable<string> Initialize(IEAEngine engine, string jsonPolicy);
        /// <summary>
        /// Stops all the background processing. Releases all resources.Called just before destroying the Appdomain.
        /// </summary>
        void Stop();
        /// <summary>
        /// Called just before stop. Can implement cleanup after uninstall.
        /// </summary>
        void UninstallCleanup();
        string Name { get; }
        Version PluginVersion { get; }
        Version SDKVersion { get; }
        CommandCompletion Command(CommandContext context, string jsonCmd);
        void InstallSDK(string packagePath);
        PluginState PluginState { get; }
    }

    public interface IEAPluginLoader
    {
        IEAPlugin GetInstance();
    }

    public interface IMachine
    {
        uint Restart(int delaySeconds, string message);
        string GetName();
        NetInfo GetNameAndNics();
        /// <summary>
        /// Fills a caller-supplied OSInfo through ref instead of returning a new one as GetOSInfo
        /// does.
        /// </summary>
        void GetOSEdition(ref OSInfo osInfo);
        OSInfo GetOSInfo();
        string GetProcessorArchitecture();
    }

    public enum ResultType
    {
        /// <summary>
        /// Values are explicit, with 0 reserved for the unknown kind.
        /// </summary>
        UNKNOWN_RESULT_TYPE = 0,
        ASSET_INFORMATION = 1,
        AGENT_INFORMATION = 2,
        SCAN_RESULTS = 3,
        QUARANTINE_RESTORE = 4,
        QUARANTINE_DELETE = 5,
        QUARANTINE_LIST = 6
    }

    public enum PluginState
    {
        /// <summary>
        /// Only the first member is numbered; the rest count up from it, so Idle is 1 and Listing
        /// is 7.
        /// </summary>
        Inializing =0,
        Idle,
        Scanning,
        Updating,
        Restoring,
        Removing,
        Stopping,
        Listing,
    }

    public enum NebulaStreamType
    {
        Log
    }

    public interface IEncryption
    {
        string Encrypt(string sourceString);
        /// <summary>
        /// Each operation has an overload taking an explicit key in addition to the keyless form.
        /// </summary>
        string Encrypt(string sourceString, byte[] key);
        string Decrypt(string encryptedString);
        string Decrypt(string encryptedString, byte[] key);
        /// <summary>
        /// Returns the plaintext as a SecureString instead of an ordinary string.
        /// </summary>
        System.Security.SecureString DecryptToSecureString(string encryptedString);
    }
}
