using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DrameRex.Business;
using DrameRex.Business.Sources;
using DrameRex.Business.Validation;
using DrameRex.Domain;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// Discovery criteria (J10/J11 business level): validators, address ranges, and the machines
    /// each source yields.
    /// </summary>
    public class DiscoverySourceTests
    {
        #region Helpers

        private static async Task<List<string>> Collect(ISource source)
        {
            var found = new List<ITargetMachine>();
            await source.CollectMachines(m => { lock (found) { found.Add(m); } });
            return found.Select(m => m.HostName ?? m.IPAddress).ToList();
        }

        private static IEnumerable<string> Range(string start, int count)
        {
            var first = IPAddress.Parse(start).GetAddressBytes();
            return Enumerable.Range(first[3], count).Select(i => $"{first[0]}.{first[1]}.{first[2]}.{i}");
        }

        #endregion

        [Theory]
        [InlineData("cidr", "10.0.0.0/24", true)]
        [InlineData("cidr", "10.0.0.0/33", false)]
        [InlineData("cidr", "10.0.0.0/", false)]
        [InlineData("cidr", "10.0.0.0", false)]
        [InlineData("cidr", "host/24", false)]
        [InlineData("mask", "10.0.0.0/255.255.255.0", true)]
        [InlineData("mask", "10.0.0.0/mask", false)]
        [InlineData("mask", "10.0.0.0/24", false)]
        [InlineData("mask", "10.0.0.0/255.0.255.0", false)]
        [InlineData("mask", "", false)]
        [InlineData("range", "10.0.0.1-10.0.0.9", true)]
        [InlineData("range", "10.0.0.1-10.0.0.5-10.0.0.9", false)]
        [InlineData("range", "10.0.0.1-host", false)]
        [InlineData("range", "10.0.0.1", false)]
        [InlineData("ip", "fe80::1", true)]
        [InlineData("ip", "300.1.1.1", false)]
        public void ValidatorsAcceptOnlyTheirForm(string kind, string input, bool valid)
        {
            var validators = new Dictionary<string, IValidator>
            {
                ["cidr"] = new CidrValidator(),
                ["mask"] = new IPMaskValidator(),
                ["range"] = new IPRangeValidator(),
                ["ip"] = new IPValidator()
            };

            Assert.Equal(valid, validators[kind].Validate(input, out var message));
            Assert.False(string.IsNullOrEmpty(message));
        }

        [Theory]
        [InlineData("192.168.7.0/30")]
        [InlineData("192.168.7.0/255.255.255.252")]
        public void NetworkExpandsToItsAddresses(string network)
        {
            Assert.Equal(Range("192.168.7.0", 4), new IPRangeService().GetRange(network).Select(a => a.ToString()));
        }

        [Fact]
        public void StartEndRangeIsInclusiveAcrossSubnets()
        {
            var range = new IPRangeService().GetRange("10.0.0.254", "10.0.1.2").Select(a => a.ToString());

            Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1", "10.0.1.2" }, range);
        }

        [Fact]
        public void SameStartAndEndIsThatOneAddress()
        {
            var range = new IPRangeService().GetRange("192.168.5.7", "192.168.5.7").Select(a => a.ToString());

            Assert.Equal(new[] { "192.168.5.7" }, range);
        }

        [Theory]
        [InlineData(null, "10.0.0.1", typeof(ArgumentNullException))]
        [InlineData("10.0.0.1", "", typeof(ArgumentNullException))]
        [InlineData("host", "10.0.0.1", typeof(ApplicationException))]
        public void BadRangeInputThrows(string start, string end, Type expected)
        {
            Assert.Throws(expected, () => new IPRangeService().GetRange(start, end));
        }

        [Fact]
        public void BadNetworkThrows()
        {
            var service = new IPRangeService();

            Assert.Throws<ArgumentNullException>(() => service.GetRange(""));
            Assert.ThrowsAny<Exception>(() => service.GetRange("10.0.0.0/40").ToList());
        }

        [Fact]
        public async Task DelimitedListYieldsEveryEntryForm()
        {
            var source = new StringDelimitedSource("LocalHost;;10.0.0.1-10.0.0.3;192.168.9.0/30;172.16.0.0/255.255.255.254;10.9.9.9;");

            var expected = new[] { "127.0.0.1" }.Concat(Range("10.0.0.1", 3)).Concat(Range("192.168.9.0", 4))
                .Concat(new[] { "172.16.0.0", "172.16.0.1", "10.9.9.9" });
            Assert.Equal(expected.OrderBy(s => s), (await Collect(source)).OrderBy(s => s));
        }

        [Fact]
        public async Task FileSourceReadsOneEntryALineAndSkipsBadLines()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(file, new[] { "10.1.1.1", "", "10.1.1.2-10.1.1.3", "10.1.1.1-10.1.1.2-10.1.1.3/x" });

                Assert.Equal(new[] { "10.1.1.1", "10.1.1.2", "10.1.1.3" }, await Collect(new FileSource(file)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task FileSourceWithoutFileThrows()
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => new FileSource(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt")).CollectMachines(m => { }));
        }

        [Fact]
        public async Task RangeSourcePrefersTheNetworkOverStartEnd()
        {
            var service = new IPRangeService();

            Assert.Equal(Range("10.2.0.0", 4), await Collect(new IPRangeSource(service, "10.2.0.0/30")));
            Assert.Equal(Range("10.2.0.5", 2), await Collect(new IPRangeSource(service, "10.2.0.5", "10.2.0.6")));
        }

        [Fact]
        public async Task SingleMachineSourceYieldsOneMachineWithNameAndAddress()
        {
            var found = new List<ITargetMachine>();
            await new SingleMachineSource(IPAddress.Loopback, "box").CollectMachines(found.Add);

            var machine = Assert.Single(found);
            Assert.Equal("box", machine.HostName);
            Assert.Equal(new[] { IPAddress.Loopback }, machine.IPAddresses);
            Assert.Equal("127.0.0.1", machine.IPAddress);
        }
    }
}
