/*
 * Starts one of three network discovery modes through IProbeHost, passing the credentials the user
 * last accepted, or null when none were accepted. Credentials come from a modal dialog, and
 * ScanningAs names the account in use, falling back to the current Windows account.
 */
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;
using System.Security.Principal;
using System.Windows.Input;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class DiscoveryViewModel : NotifyPropertyChangedBase
    {
        private IProbeHost probeHost;
        private IDialogHost dialogHost;
        private NetworkCredViewModel creds;

        public DiscoveryViewModel(IProbeHost probeHost, IDialogHost dialogHost)
        {
            this.probeHost = probeHost;
            this.dialogHost = dialogHost;
            ScanCommand = new ActionWithParam<ScanOptionType>(this.Scan);
            CredentialsCommand = new ActionWithParam<bool>(this.ProvideCredentials);
        }

        public string ScanningAs { 
            get
            {
                var userName = creds?.Username;
                if (creds == null)
                {
                    // The identity object is disposed once its name is read.
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        userName = identity.Name ?? "";
                    }
                }

                return "Searching the network as " + userName;
            }
        }

        public ActionWithParam<ScanOptionType> ScanCommand { get; private set; }

        public ICommand CredentialsCommand { get; private set; }

        /// <summary>
        /// Any other ScanOptionType value starts nothing.
        /// </summary>
        private void Scan(ScanOptionType scanType)
        {
            switch (scanType)
            {
                case ScanOptionType.ActiveDirectory:
                    this.probeHost.ActiveDirectory(this.creds);
                    break;

                case ScanOptionType.FileImport:
                    this.probeHost.ImportFile(this.creds);
                    break;

                case ScanOptionType.IPRange:
                    this.probeHost.IPRange(this.creds);
                    break;
            }
        }

        /// <summary>
        /// The new model replaces creds before the dialog opens, so cancelling or leaving the user
        /// name empty also discards any earlier credentials.
        /// </summary>
        private void ProvideCredentials(bool useCreds)
        {
            this.creds = new NetworkCredViewModel
            {
                ShowUseProxy = false,
                UseProxy = false
            };

            var dialog = new Credentials(this.creds);

            var dialogResult = this.dialogHost.ShowDialog(dialog);

            if (!dialogResult.GetValueOrDefault() || string.IsNullOrEmpty(this.creds.Username))
            {
                this.creds = null;
            }

            // ScanningAs is computed from creds, so its change is announced by hand after every
            // dialog.
            this.OnPropertyChanged("ScanningAs");
        }
    }
}
