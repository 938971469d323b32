using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrameRex.Business.Sources;
using DrameRex.Domain;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// J11: an nmap "-O -oX" file read through NMapDataSet.
    /// </summary>
    public class NMapFileSourceTests
    {
        [Fact]
        public async Task YieldsTheHostsOfSupportedOsFamilies()
        {
            var machines = new List<ITargetMachine>();
            using (var source = new NMapFileSource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "nmap-os.xml")))
            {
                await source.CollectMachines(machines.Add);
            }

            // Windows and macOS hosts; the printer (embedded) and the host without OS rows are skipped.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, machines.Select(m => m.IPAddresses.Single().ToString()));
            Assert.Equal("winpc.example.test", machines[0].HostName);
            Assert.Null(machines[1].HostName);
        }

        [Fact]
        public void MissingFileIsRefusedAtConstruction()
        {
            Assert.Throws<FileNotFoundException>(() => new NMapFileSource(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
        }
    }
}
