using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using BribeTro;
using EACommon.Utils;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.BribeTro
{
    public class BribeTroTests
    {
        #region Helpers

        /// <summary>
        /// Engine on the test's side of the domain boundary; records what plug-ins tell it.
        /// </summary>
        public class RecordingEngine : MarshalByRefObject, IEAEngine
        {
            public readonly List<string> Unloaded = new List<string>();
            public string DataFolder => null;
            public string RootFolder => null;
            public string PluginFolder => null;
            public IEncryption Encryptor => null;
            public IMachine Machine => null;
            public SettingsProxy ProxySettings => null;
            public string MachineId => null;
            public string PostResultsToNebula(CommandContext context, ResultType type, string jsonResults) => null;
            public string PostToNebula(string url, string jsonResults) => null;
            public void PostResultsToNebulaAsync(CommandContext context, ResultType type, string jsonResults) { }
            public void PostToNebulaAsync(string url, string jsonResults) { }
            public void PluginUnloading(string name) { lock (Unloaded) { Unloaded.Add(name); } }
            public void NebulaEvent(string eventName) { }
            public void NebulaEvent(string eventName, NebulaEventStatus status) { }
            public void AddSchedule(IEAPlugin source, string scheduleId, string scheduleRecurrence, string command, string jsonCommandParams) { }
            public override object InitializeLifetimeService() => null;
        }

        /// <summary>
        /// Lives in the second domain: hooks it up with an AppDomainHelper, or hands out short-lease objects.
        /// </summary>
        public class DomainAgent : MarshalByRefObject
        {
            public void Hook(IEAEngine engine) { new AppDomainHelper(engine); }

            public ShortLived CreateShortLived()
            {
                LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
                return new ShortLived();
            }

            public override object InitializeLifetimeService() => null;
        }

        public class ShortLived : MarshalByRefObject
        {
            public int Ping() => 42;

            public override object InitializeLifetimeService()
            {
                var lease = (ILease)base.InitializeLifetimeService();
                lease.InitialLeaseTime = TimeSpan.FromMilliseconds(500);
                lease.RenewOnCallTime = TimeSpan.FromMilliseconds(500);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(2);
                return lease;
            }
        }

        private static AppDomain NewDomain(string name, out DomainAgent agent)
        {
            var domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            agent = (DomainAgent)domain.CreateInstanceAndUnwrap(typeof(DomainAgent).Assembly.FullName, typeof(DomainAgent).FullName);
            return domain;
        }

        private static bool ExpiresWithin(Action call, TimeSpan limit)
        {
            var until = DateTime.UtcNow + limit;
            while (DateTime.UtcNow < until)
            {
                try
                {
                    call();
                }
                catch (RemotingException)
                {
                    return true;
                }
                Thread.Sleep(1000);
            }
            return false;
        }

        #endregion

        [Fact]
        public void AppDomainHelperReportsThePluginNameWhenItsDomainUnloads()
        {
            var engine = new RecordingEngine();
            var domain = NewDomain("plugin-one", out var agent);
            agent.Hook(engine);

            AppDomain.Unload(domain);

            Assert.Equal(new[] { "plugin-one" }, engine.Unloaded);
        }

        [Fact]
        public void LeaseSponsorsKeepARemoteObjectAliveUntilDisposed()
        {
            // A sponsor renews by the sponsoring domain's RenewOnCallTime (2 minutes unless set).
            LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(1);
            var domain = NewDomain("leases", out var agent);
            try
            {
                var single = agent.CreateShortLived();
                var several = agent.CreateShortLived();
                var sponsor = new DisposableLeaseSponsor(single);
                var multi = new MultiDisposableLeaseSponsor();
                Assert.Same(several, multi.Sponsor(several));

                Thread.Sleep(1500);
                Assert.Equal(42, single.Ping());
                Assert.Equal(42, several.Ping());

                sponsor.Dispose();
                multi.Dispose();
                Assert.True(ExpiresWithin(() => single.Ping(), TimeSpan.FromSeconds(10)));
                Assert.True(ExpiresWithin(() => several.Ping(), TimeSpan.FromSeconds(10)));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
