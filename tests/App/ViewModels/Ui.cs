using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading.Tasks;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.App.ViewModels
{
    /// <summary>
    /// What the main window hands the view models, without WPF: a dispatcher that runs the action at
    /// once, a message box that records its text and answers yes, and the application and
    /// navigation hosts, which record their calls.
    /// </summary>
    public sealed class Ui : IDispatcher, IMessageBox, IApplicationHost, INavHost
    {
        public readonly ConcurrentQueue<string> Alerts = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        public void Invoke(Action callback) => callback();

        public void Alert(string message, string caption) => Alerts.Enqueue(message);

        public bool OKCancel(string message, string caption) => true;

        public bool YesNo(string message, string caption) => true;

        public void OwnerlessAlert(string message, string caption) => Alert(message, caption);

        public void PrepForClose(bool cleanUpdater) => Calls.Enqueue("PrepForClose");

        public void Exit(bool force) => Calls.Enqueue("Exit");

        public void ChangeScreen(CurrentScreenEnum newScreen) => Calls.Enqueue(newScreen.ToString());

        public void SignOut() => Calls.Enqueue("SignOut");

        /// <summary>Completes when the view model raises the property; fails the test after a minute.</summary>
        public static async Task Raised(INotifyPropertyChanged source, string property, Action start)
        {
            var raised = new TaskCompletionSource<bool>();
            PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == property) raised.TrySetResult(true); };
            source.PropertyChanged += handler;
            start();
            Assert.True(raised.Task == await Task.WhenAny(raised.Task, Task.Delay(60000)), property + " was not raised");
            source.PropertyChanged -= handler;
        }
    }

    /// <summary>
    /// Tests that build a LoginViewModel read and save the user settings (sign-in mode, proxy): they
    /// run one at a time.
    /// </summary>
    [CollectionDefinition(nameof(UserSettings))]
    public class UserSettings
    {
    }
}
