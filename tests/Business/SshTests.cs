using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Business;
using DrameRex.Business.Detectors;
using DrameRex.Business.Ssh;
using DrameRex.Domain;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// SshCommunication and MacDetector (J14, J15 over SSH) against the SSH host stand-in that
    /// stubs/MacHost/setup.sh starts (MACHOST_HOST / _PORT / _USER / _PASSWORD, defaults as there).
    /// </summary>
    [Collection("MacHost")]
    public class SshTests
    {
        #region Helpers

        private static string Host => Environment.GetEnvironmentVariable("MACHOST_HOST") ?? "127.0.0.1";
        private static string Port => Environment.GetEnvironmentVariable("MACHOST_PORT") ?? "2222";
        private static NetworkCredential Account => new NetworkCredential(
            Environment.GetEnvironmentVariable("MACHOST_USER") ?? "eatest",
            Environment.GetEnvironmentVariable("MACHOST_PASSWORD") ?? "EaTest-Pass1");

        private const string AgentDaemon = "\"/Library/Application Support/Draberia/Draberia Endpoint Agent/EndpointAgentDaemon\"";

        private static ISshCommunication Connect(string port = null, NetworkCredential account = null)
        {
            var ssh = new SshCommunicationFactory().CreateInstance();
            ssh.Connect(new TargetMachine((IPAddress)null) { IPAddress = Host + ":" + (port ?? Port), RemoteAdminCredentials = account ?? Account });
            return ssh;
        }

        #endregion

        [Fact]
        public async Task Install_IsDetected_Uninstall_IsNotDetected()
        {
            var package = Path.GetTempFileName();
            var detector = new MacDetector();
            using (var ssh = Connect())
            {
                Assert.True(await ssh.CopyFileToEndpoint(".", package, "SshTests.pkg", null, CancellationToken.None));
                Assert.True(ssh.ExecuteSSH("sudo installer -pkg ./SshTests.pkg -target /", null, "install complete", Account.Password));
                ssh.DeleteRemoteFile("./SshTests.pkg");
                Assert.True(detector.Detect(IPAddress.Parse(Host), Account));

                Assert.True(ssh.ExecuteSSH("sudo " + AgentDaemon + " -uninstall", null, "Endpoint agent uninstall complete.", out var output, Account.Password));
                Assert.Contains("Endpoint agent uninstall complete.", output);
                ssh.Disconnect();
            }
            Assert.False(detector.Detect(IPAddress.Parse(Host), Account));
            File.Delete(package);
        }

        [Theory]
        [InlineData("sudo true", "wrong-password", 60000, false)]
        [InlineData("ls /no-such-folder", null, 60000, false)]
        [InlineData("sleep 30", null, 500, false)]
        [InlineData("sleep 30", null, 60000, true)]
        public void ExecuteSSH_WithoutSuccessMessage_IsFalse(string command, string password, int timeout, bool cancelled)
        {
            using (var ssh = Connect())
            {
                var started = DateTime.UtcNow;
                Assert.False(ssh.ExecuteSSH(command, new CancellationToken(cancelled), "never printed", password, timeout));
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
            }
        }

        [Theory]
        [InlineData(null, "wrong-password")]
        [InlineData("1", null)]
        public void Connect_RefusedOrUnreachable_Throws(string port, string password)
        {
            var account = password == null ? Account : new NetworkCredential(Account.UserName, password);
            Assert.ThrowsAny<Exception>(() => Connect(port, account).Dispose());
        }

        [Fact]
        public void MacDetector_RefusedLogin_IsUnknown()
        {
            Assert.Null(new MacDetector().Detect(IPAddress.Parse(Host), new NetworkCredential(Account.UserName, "wrong-password")));
        }
    }
}
