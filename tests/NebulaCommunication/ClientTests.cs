using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using NebulaCommunication;
using NebulaCommunication.Auth;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.NebulaCommunication
{
    /// <summary>
    /// J9 token upkeep, installers and paging through the 007 client against the console stand-in.
    /// </summary>
    [Collection(nameof(StandIns))]
    public class ClientTests
    {
        private readonly StandIns standIns;

        public ClientTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public async Task AuthTokenRefreshHandler_RenewsAnExpiredUserToken_WithoutSigningInAgain()
        {
            var store = new AuthTokenStore(false);
            var tokens = await standIns.SignIn();
            tokens.AuthToken.Expiration = DateTime.UtcNow.AddMinutes(-1);
            store.SetTokens(tokens);
            var signIns = 0;
            var factory = standIns.Factory(store, () => { signIns++; return Task.FromResult<APITokens>(null); });

            var response = await factory.BuildAuthenticatedClient().GetAsync("api/v1/account", CancellationToken.None);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(store.AuthToken.IsValid());
            Assert.Equal(0, signIns);
        }

        /// <summary>
        /// The console expires the token while the client still trusts it: the 401 makes the
        /// handler sign in again and resend; without new tokens the 401 is reported as 503.
        /// </summary>
        [Theory]
        [InlineData(true, HttpStatusCode.OK)]
        [InlineData(false, HttpStatusCode.ServiceUnavailable)]
        public async Task UnAuthenticatedHandler_SignsInAgainOn401(bool signInWorks, HttpStatusCode expected)
        {
            var store = new AuthTokenStore(false);
            var signIns = 0;
            var console = standIns.ShortLived;
            var factory = standIns.Factory(store, () => { signIns++; return signInWorks ? standIns.SignIn(console) : Task.FromResult<APITokens>(null); }, console);
            store.SetTokens(await standIns.SignIn(console));
            store.AuthToken.Expiration = DateTime.UtcNow.AddHours(1);
            await Task.Delay(TimeSpan.FromSeconds(StandIns.TokenLifetime + 0.5));

            var response = await factory.BuildAuthenticatedClient().GetAsync("api/v1/account", CancellationToken.None);

            Assert.Equal(expected, response.StatusCode);
            Assert.Equal(1, signIns);
        }

        [Fact]
        public async Task GetInstallerStatus_AndDownloadUrl_ComeFromTheConsole()
        {
            var client = standIns.Factory(new AuthTokenStore(false)).BuildAuthenticatedClient();

            var status = await client.GetInstallerStatus(CancellationToken.None);
            var url = await client.GetInstallerDownloadUrl(InstallerStatusTypeEnum.win_msi, CancellationToken.None);

            Assert.Equal(new[] { "win_msi" }, status.Installers.Keys);
            Assert.Equal(InstallerStatusTypeEnum.win_msi, status.Installers["win_msi"].InstallerType);
            Assert.Equal("4.1.2", status.Installers["win_msi"].Version);
            Assert.Equal(standIns.Installer, await new HttpClient().GetByteArrayAsync(url));
            await Assert.ThrowsAsync<HttpException>(() => client.GetInstallerDownloadUrl(InstallerStatusTypeEnum.mac_os, CancellationToken.None));
        }

        [Theory]
        [InlineData(0u, 2u, "m0,m1")]
        [InlineData(1u, 0u, "m1,m2,m3,m4")]
        public async Task GetPagedDataAsync_AsksForOnePage(uint start, uint size, string expected)
        {
            var client = standIns.Factory(new AuthTokenStore(false)).BuildAuthenticatedClient();

            var response = await client.GetPagedDataAsync("/api/v1/machines_network_info", CancellationToken.None, new PagingParamsQuery { StartIndex = start, PageSize = size });

            var machines = await response.DeserializeResponse<List<MachineNetworkInfo>>();
            Assert.Equal(expected, string.Join(",", machines.Select(m => m.Id)));
        }
    }
}
