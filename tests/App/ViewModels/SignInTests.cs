using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DrameRex.Business.Services;
using DrameRex.Domain.DataContract;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.Services;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;
using Console = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.App.ViewModels
{
    /// <summary>
    /// J5-J8 from the sign-in screen's view models (LoginViewModel, SitesViewModel) against the
    /// console stand-in, which also answers the OneView paths.
    /// </summary>
    [Collection(nameof(UserSettings))]
    public class SignInTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;
        private readonly Ui ui = new Ui();
        private readonly Console console = new Console(CancellationToken.None);
        private readonly OneViewService oneView;
        private readonly LoginViewModel login;

        public SignInTests(StandIns standIns)
        {
            this.standIns = standIns;
            oneView = new OneViewService(CancellationToken.None, console) { BaseUri = standIns.Console.ToString() };
            login = new LoginViewModel(ui, console, oneView, CancellationToken.None) { ApplicationHost = ui, NebulaUri = standIns.Console.ToString(), IsOneViewSignIn = false };
        }

        private static Task Run(ICommand command) => ((AsyncCommand)command).ExecuteAsync(null);

        private Task SignIn(string user, string password)
        {
            login.User = user;
            login.Password = StandIns.Secure(password);
            return Run(login.LoginCommand);
        }

        [Fact]
        public async Task J5_ConsoleSignInAsksForTheCodeThenSignsIn()
        {
            var raised = new System.Collections.Generic.List<string>();
            login.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            await SignIn(StandIns.TwoFA, "pw2");
            Assert.True(login.Is2FARequired);
            Assert.Contains(nameof(login.Is2FARequired), raised);
            Assert.False(login.IsAuthenticated);

            login.TwoFACode = StandIns.Otp;
            await Run(login.LoginCommand);

            Assert.True(login.IsAuthenticated);
            Assert.Equal(("acct-token", "acc-1", "Two"), (login.AccountToken, login.AccountId, login.DisplayName));
            Assert.Empty(ui.Alerts);
        }

        [Theory]
        [InlineData(null, "", "pw", "", "LoginFailed")]
        [InlineData(null, StandIns.Admin, "wrong", "", "LoginFailed")]
        [InlineData(" ", StandIns.Admin, "pw", "", "LoginNebulaUrlRequired")]
        public async Task J5_SignInReportsWhatStopsIt(string uri, string user, string password, string code, string message)
        {
            login.NebulaUri = uri ?? login.NebulaUri;
            login.TwoFACode = code;

            await SignIn(user, password);

            Assert.Equal(TranslationService.GetValue(message), login.AuthError);
            Assert.False(login.IsAuthenticated);
            Assert.Equal(string.Empty, login.TwoFACode);
        }

        [Fact]
        public async Task J5_ReadOnlyUserIsRefusedAndTheToolCloses()
        {
            await SignIn(StandIns.ReadOnly, "pw3");

            Assert.Equal(TranslationService.GetValue("LoginErrorPermissions"), ui.Alerts.Single());
            Assert.Equal("Exit", ui.Calls.Single());
            Assert.False(login.IsAuthenticated);
        }

        [Theory]
        [InlineData(StandIns.Admin, "LoginEmailSent")]
        [InlineData("nobody@example.com", "LoginErrorNotFound")]
        public async Task J6_ForgotPasswordAsksTheConsoleForAReset(string user, string message)
        {
            login.User = user;

            await Run(login.ForgotPasswordCommand);

            Assert.Equal(TranslationService.GetValue(message), ui.Alerts.Single());
        }

        [Fact]
        public async Task J7_ProxyIsAppliedToBothServicesSavedAndRestoredOnCancel()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var port = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString();
            try
            {
                login.UseProxy = true;
                login.ProxyUrl = "127.0.0.1";
                login.ProxyPort = port;
                login.ProxyUser = "proxy-user";
                login.ProxyBypassOnLocal = false;
                login.ProxyOKCommand.Execute(null);

                Assert.Same(login.ProxySettings, oneView.ProxySettings);
                Assert.Equal(new Uri("http://127.0.0.1:" + port), oneView.ProxySettings.Address);
                Assert.Equal((true, "127.0.0.1", port, "proxy-user"), (Settings.Default.UseProxy, Settings.Default.ProxyServer, Settings.Default.ProxyPort, Settings.Default.ProxyUser));

                // The console client now sends its requests to the proxy (by this machine's name:
                // Mono never proxies a loopback address).
                login.NebulaUri = new UriBuilder(standIns.Console) { Host = Dns.GetHostName() }.ToString();
                var accepted = proxy.AcceptTcpClientAsync();
                var signIn = SignIn(StandIns.Admin, "pw");
                Assert.Same(accepted, await Task.WhenAny(accepted, Task.Delay(30000)));
                using (var connection = await accepted)
                {
                    Assert.StartsWith("POST " + login.NebulaUri + "api/v1/auth/login", new StreamReader(connection.GetStream()).ReadLine());
                }

                proxy.Stop();
                await signIn;
                Assert.False(login.IsAuthenticated);

                // Cancel drops what was typed since and shows the saved settings again.
                login.ProxyUrl = "proxy.example";
                login.UseProxy = false;
                login.ProxyCancelCommand.Execute(null);
                Assert.Equal(("127.0.0.1", true, false), (login.ProxyUrl, login.UseProxy, login.DoSetProxy));
                Assert.Same(login.ProxySettings, oneView.ProxySettings);
            }
            finally
            {
                proxy.Stop();
                login.UseProxy = false;
                login.ProxyUrl = login.ProxyPort = login.ProxyUser = string.Empty;
                login.ProxyOKCommand.Execute(null);
            }

            Assert.Null(oneView.ProxySettings);
        }

        [Fact]
        public async Task J8_OneViewSignInWithCodeListsTheSitesAndSignsInToOne()
        {
            login.IsOneViewSignIn = true;
            await SignIn(StandIns.TwoFA, "pw2");
            Assert.True(login.Is2FARequired);
            login.TwoFACode = StandIns.Otp;
            await Run(login.LoginCommand);
            Assert.True(login.IsOneViewAuthenticated);
            Assert.Equal("Two", login.DisplayName);

            var sites = new SitesViewModel(oneView, login, console, ui);
            var acme = Assert.Single(sites.Customers);
            await Ui.Raised(login, nameof(login.IsOneViewAuthenticated), () => sites.LoginCommand.Execute(acme));

            Assert.True(login.IsAuthenticated);
            Assert.False(login.IsOneViewAuthenticated);
            Assert.Equal(("Acme", "acct-token", "Admin"), (sites.SelectedName, login.AccountToken, login.DisplayName));

            // A site the console does not know ends the session.
            sites.LoginCommand.Execute(new OneViewCustomer { Id = "gone" });
            Assert.True(SpinWait.SpinUntil(() => ui.Calls.Contains("SignOut"), 30000));
            Assert.Equal("Session has timed out. Please sign in again.", login.AuthError);
            login.IsOneViewSignIn = false;
        }
    }
}
