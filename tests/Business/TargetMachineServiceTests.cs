using DrameRex.Business.Services;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// The local-target rule the deploy techniques choose by (J15).
    /// </summary>
    public class TargetMachineServiceTests
    {
        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData("127.0.0.2", true)]
        [InlineData("::1", true)]
        [InlineData("192.0.2.1", false)]
        [InlineData("not-an-address", false)]
        public void IsLocalAddress(string address, bool expected)
        {
            Assert.Equal(expected, new TargetMachineService().IsLocalAddress(address));
        }
    }
}
