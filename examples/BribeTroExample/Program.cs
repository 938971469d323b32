using System;
using System.Collections.Generic;
using BribeTro;
using EACommon.Utils;

namespace BribeTroExample
{
    /// <summary>
    /// An engine that loads a plug-in in a second AppDomain, sponsors it and runs a command.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var engine = new ConsoleEngine();
            var domain = AppDomain.CreateDomain("EchoPlugin", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });

            var loader = (IEAPluginLoader)domain.CreateInstanceAndUnwrap(
                typeof(EchoPluginLoader).Assembly.FullName, typeof(EchoPluginLoader).FullName);
            using (var sponsor = new MultiDisposableLeaseSponsor())
            {
                var plugin = sponsor.Sponsor(loader.GetInstance());
                plugin.Initialize(engine, "{}");
                Console.WriteLine("Loaded {0} {1}", plugin.Name, plugin.PluginVersion);

                var completion = plugin.Command(new CommandContext { command = "echo" }, "{\"text\":\"hello\"}");
                Console.WriteLine("echo -> {0} {1}", completion.error_code, completion.message);
                completion = plugin.Command(new CommandContext { command = "scan" }, "{}");
                Console.WriteLine("scan -> {0} {1}", completion.error_code, completion.message);
                plugin.Stop();
            }

            AppDomain.Unload(domain);
            return 0;
        }
    }

    /// <summary>
    /// The engine's side: what the plug-in may call back.
    /// </summary>
    public class ConsoleEngine : MarshalByRefObject, IEAEngine
    {
        public string DataFolder => AppDomain.CurrentDomain.BaseDirectory;
        public string RootFolder => AppDomain.CurrentDomain.BaseDirectory;
        public string PluginFolder => AppDomain.CurrentDomain.BaseDirectory;
        public IEncryption Encryptor => null;
        public IMachine Machine => null;
        public SettingsProxy ProxySettings => new SettingsProxy();
        public string MachineId => Environment.MachineName;
        public string PostResultsToNebula(CommandContext context, ResultType type, string jsonResults) => null;
        public string PostToNebula(string url, string jsonResults) => null;
        public void PostResultsToNebulaAsync(CommandContext context, ResultType type, string jsonResults) { }
        public void PostToNebulaAsync(string url, string jsonResults) { }
        public void PluginUnloading(string name) => Console.WriteLine("Plug-in unloading: {0}", name);
        public void NebulaEvent(string eventName) => Console.WriteLine("Event: {0}", eventName);
        public void NebulaEvent(string eventName, NebulaEventStatus status) => NebulaEvent(eventName);
        public void AddSchedule(IEAPlugin source, string scheduleId, string scheduleRecurrence, string command, string jsonCommandParams) { }
        public override object InitializeLifetimeService() => null;
    }

    /// <summary>
    /// Created in the plug-in's domain by the engine.
    /// </summary>
    public class EchoPluginLoader : MarshalByRefObject, IEAPluginLoader
    {
        public IEAPlugin GetInstance() => new EchoPlugin();
    }

    /// <summary>
    /// A plug-in that answers "echo" and knows no other command.
    /// </summary>
    public class EchoPlugin : MarshalByRefObject, IEAPlugin
    {
        private IEAEngine engine;

        public string Name => "Echo";
        public Version PluginVersion => new Version(1, 0);
        public Version SDKVersion => new Version(1, 0);
        public PluginState PluginState { get; private set; }

        public IEnumerable<string> Initialize(IEAEngine engine, string jsonPolicy)
        {
            this.engine = engine;
            new AppDomainHelper(engine);
            PluginState = PluginState.Idle;
            engine.NebulaEvent("initialized in " + AppDomain.CurrentDomain.FriendlyName);
            return new string[0];
        }

        public CommandCompletion Command(CommandContext context, string jsonCmd)
        {
            if (context.command != "echo")
            {
                return CommandCompletion.UnKnown();
            }
            return new CommandCompletion { message = jsonCmd };
        }

        public void Stop() { PluginState = PluginState.Stopping; }
        public void UninstallCleanup() { }
        public void InstallSDK(string packagePath) { }
    }
}
