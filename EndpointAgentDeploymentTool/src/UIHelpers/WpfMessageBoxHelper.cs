using System;
using System.Windows;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    public class WpfMessageBoxHelper : IMessageBox
    {
        private readonly Window owner;
        private readonly IDialogHost dialogHost;
        public WpfMessageBoxHelper(IDialogHost host, Window mainWindow)
        {
            this.dialogHost = host;
            this.owner = mainWindow;
        }

        public void Alert(string message, string caption)
        {
            // Invoke blocks until the modal dialog closes.
            owner.Dispatcher.Invoke(new Action(() =>
            {
                // The host replaces this owner with its own before showing.
                var messageWindow = new MessageBoxDialog(message, caption, MessageBoxButton.OK) { Owner = this.owner };
                this.dialogHost.ShowDialog(messageWindow);
            }));
        }

        /// <summary>
        /// Shows a modal messagebox to the user and returns false if the 'Cancel' button was pressed. True if the 'Ok' button was pressed.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caption">The caption.</param>
        /// <returns>True if the user selected 'Ok', false otherwise.</returns>
        public bool OKCancel(string message, string caption)
        {
            return owner.Dispatcher.Invoke(new Func<bool>(() =>
                {
                    var messageWindow = new MessageBoxDialog(message, caption, MessageBoxButton.OKCancel) { Owner = this.owner };
                    return this.dialogHost.ShowDialog(messageWindow).Value;
                }
                ));
        }

        /// <summary>
        /// Returns true only when the dialog result is true.
        /// </summary>
        public bool YesNo(string message, string caption)
        {
            return owner.Dispatcher.Invoke(new Func<bool>(() =>
            {
                var messageWindow = new MessageBoxDialog(message, caption, MessageBoxButton.YesNo) { Owner = this.owner };
                return this.dialogHost.ShowDialog(messageWindow).Value;
            }
                ));
        }

        /// <summary>
        /// Uses the system message box with an information icon. No owner window is set, so it does
        /// not depend on the main window.
        /// </summary>
        public void OwnerlessAlert(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
