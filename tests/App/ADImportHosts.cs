using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Business.Sources;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Tests.NebulaCommunication;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;
using Nebula = DrameRex.Business.NebulaCommunication.NebulaCommunication;

namespace EndpointAgentDeploymentTool.Tests.App
{
    /// <summary>
    /// The UI thread as the WPF dispatcher gives it: one action at a time under its own
    /// synchronization context, so async handlers continue on it; what they throw is kept.
    /// </summary>
    public sealed class UiThread : SynchronizationContext, IDispatcher
    {
        private readonly object gate = new object();
        public readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();

        public void Invoke(Action callback) => Run(callback, false);

        public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ => Run(() => d(state), true));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state), false);

        private void Run(Action action, bool keepErrors)
        {
            lock (gate)
            {
                var previous = Current;
                SetSynchronizationContext(this);
                try
                {
                    action();
                }
                catch (Exception e) when (keepErrors)
                {
                    Errors.Enqueue(e);
                }
                finally
                {
                    SetSynchronizationContext(previous);
                }
            }
        }
    }

    /// <summary>
    /// The main view model's host roles for the AD import and the migration wizard: modals are
    /// queued, screen changes and messages recorded, probes collect the source's machines.
    /// </summary>
    public sealed class ImportHosts : IModalHost, INavHost, IProbeHost, IMessageBox, IUpgradeViewModel
    {
        public readonly ConcurrentQueue<InWindowModalDialogViewModel> Modals = new ConcurrentQueue<InWindowModalDialogViewModel>();
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        public Task<List<ITargetMachine>> Probed;

        /// <summary>The last modal shown that has (or comes to have) the heading given; waits up to 30 s.</summary>
        public InWindowModalDialogViewModel Modal(string heading)
        {
            for (var i = 0; i < 600; i++)
            {
                var modal = Modals.LastOrDefault(m => m.HeadingText == heading);
                if (modal != null)
                {
                    return modal;
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException("no modal " + heading);
        }

        public void ShowModal(InWindowModalDialogViewModel viewModel) => Modals.Enqueue(viewModel);
        public void DismissModal() => Calls.Enqueue("dismiss");
        public void ChangeScreen(CurrentScreenEnum newScreen) => Calls.Enqueue("screen " + newScreen);
        public void SignOut() => Calls.Enqueue("sign out");
        public void IPRange(NetworkCredViewModel networkCredentials) => throw new NotSupportedException();
        public void ActiveDirectory(NetworkCredViewModel networkCredentials) => throw new NotSupportedException();
        public void ImportFile(NetworkCredViewModel networkCredentials) => throw new NotSupportedException();
        public void Refresh() { }
        public void ClearProbes() { }
        public void Cancel() { }
        public void Clear() { }

        /// <summary>As ViewModel.ADImport: the imported computers go to probing through ADImportSource.</summary>
        public void ADImport(IEnumerable<ADComputer> adComputers, Dictionary<string, NebulaGroup> deployMap)
        {
            Probe(new ADImportSource(CancellationToken.None, adComputers, deployMap), false);
        }

        public void Probe(ISource source, bool prep = true)
        {
            var machines = new List<ITargetMachine>();
            Probed = source.CollectMachines(machines.Add).ContinueWith(t => machines);
        }

        public void Alert(string message, string caption) => Calls.Enqueue(caption + ": " + message);
        public bool OKCancel(string message, string caption) => true;
        public bool YesNo(string message, string caption) => true;
        public void OwnerlessAlert(string message, string caption) => Alert(message, caption);
        public void ResetWizardAndShowHome() => Calls.Enqueue("reset and home");
        public void DisplayLastPage() => Calls.Enqueue("last page");
        public void ResetWizard() => Calls.Enqueue("reset");

        /// <summary>The program's console client signed in to the stand-in as its admin.</summary>
        public static async Task<Nebula> SignIn(StandIns standIns, Nebula nebula = null)
        {
            var info = new NebulaInformation { Uri = standIns.Console.ToString(), Username = StandIns.Admin, Password = StandIns.Secure("pw") };
            nebula = nebula ?? new Nebula(CancellationToken.None);
            nebula.CredentialFetcher = () => info;
            await nebula.Login(info, null);
            return nebula;
        }

        /// <summary>Waits up to 15 s for the condition.</summary>
        public static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition());
        }
    }

    /// <summary>
    /// Signed-in user of the login screen: only its account id is read by the migration.
    /// </summary>
    public sealed class SignedInUser : RealProxy
    {
        private readonly string accountId;

        private SignedInUser(string accountId) : base(typeof(ILoginViewModel))
        {
            this.accountId = accountId;
        }

        public static ILoginViewModel Of(string accountId) => (ILoginViewModel)new SignedInUser(accountId).GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            return new ReturnMessage(call.MethodName == "get_AccountId" ? accountId : null, null, 0, call.LogicalCallContext, call);
        }
    }
}
