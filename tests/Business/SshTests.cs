using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DrameRex.Business;
using DrameRex.Business.Detectors;
using DrameRex.Business.Ssh;
using DrameRex.Domain;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Business
{
    /// <summary>
    /// SshCommunication and MacDetector (J14, J15 over SSH) against the SSH host stand-in that
    /// stubs/MacHost/setup.sh starts (MACHOST_HOST / _PORT / _USER / _PASSWORD, defaults as there),
    /// behind the licence check.
    /// </summary>
    [Collection("MacHost")]
    public class SshTests : IDisposable
    {
        #region Helpers

        private readonly LicensedSsh licensed = new LicensedSsh();

        public void Dispose() => licensed.Dispose();

        private static string Host => Environment.GetEnvironmentVariable("MACHOST_HOST") ?? "127.0.0.1";
        private static string Port => Environment.GetEnvironmentVariable("MACHOST_PORT") ?? "2222";
        private static NetworkCredential Account => new NetworkCredential(
            Environment.GetEnvironmentVariable("MACHOST_USER") ?? "eatest",
            Environment.GetEnvironmentVariable("MACHOST_PASSWORD") ?? "EaTest-Pass1");

        private static ISshCommunication Connect(string port = null, NetworkCredential account = null)
        {
            var ssh = new SshCommunicationFactory().CreateInstance();
            ssh.Connect(new TargetMachine((IPAddress)null) { IPAddress = Host + ":" + (port ?? Port), RemoteAdminCredentials = account ?? Account });
            return ssh;
        }

        #endregion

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
        public void Connect_ToAHostThatNeverAnswers_FailsWithinTheTimeout()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            silent.AcceptTcpClientAsync();
            var started = DateTime.UtcNow;
            try
            {
                Assert.ThrowsAny<Exception>(() => Connect(((IPEndPoint)silent.LocalEndpoint).Port.ToString()).Dispose());
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(45));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void MacDetector_RefusedLogin_IsUnknown()
        {
            Assert.Null(new MacDetector().Detect(IPAddress.Parse(Host), new NetworkCredential(Account.UserName, "wrong-password")));
        }
    }

    /// <summary>
    /// Opens the SecureBlackbox licence check for the test that holds it and closes it again: the
    /// stand-in refuses every key, so SSH runs only behind the check, as here.
    /// </summary>
    public sealed class LicensedSsh : IDisposable
    {
        private static readonly PropertyInfo Valid = typeof(SshCommunicationFactory).Assembly.GetType("DrameRex.Business.SshCommunication").GetProperty("IsLicenseKeyValid");

        public LicensedSsh() => Valid.SetValue(null, true);

        public void Dispose() => Valid.SetValue(null, false);
    }
}
