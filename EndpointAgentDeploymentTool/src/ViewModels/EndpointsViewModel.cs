/*
 * Drives the endpoints screen: it owns a MachinesViewModel built from the injected services,
 * exposes install, uninstall, cancel and back commands, and turns selection and deployHost
 * readiness into CanInstall and tooltip text. Install and uninstall both show a credentials
 * dialog, switch to the Tasks screen, remove duplicate machines and pass the selected machines
 * with no deployment in progress to deployHost. Uninstall first refuses if any selected machine is
 * a syslog proxy, then writes a bcrypt hash of the account token to a file before handing off.
 * Deploy first writes proxy settings, or blanks, onto each machine, encrypting the proxy password
 * with an AES key derived from the account token. Changes from machinesModel and deployHost are
 * raised again under this view model's property names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using DrameRex.Business;
using DrameRex.Domain;
using DrameRex.Domain.Encryption;
using EndpointAgentDeploymentTool.UIHelpers;
using System.IO;
using System.Threading;
using BCrypt.Net;
using Common.Logging;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class EndpointsViewModel : NotifyPropertyChangedBase
    {
        private readonly MachinesViewModel machinesModel;
        private readonly ILoginViewModel loginViewModel;
        private readonly IMessageBox messageBox;
        private readonly IDeployHost deployHost;
        private readonly INavHost navHost;
        private readonly IDialogHost dialogHost;
        /// <summary>
        /// Static, so all instances share it; here it logs only the uninstall-token write failure.
        /// </summary>
        static ILog Logger = LogManager.GetLogger("EndpointsViewModel");

        public string Title
        {
            get 
            { 
                return "Endpoints";
            }
        }

        public MenuItemViewModel InstallCommand { get; private set; }

        public MenuItemViewModel UninstallCommand { get; private set; }

        public ActionCommand CancelCommand { get; private set; }

        public ActionCommand BackCommand { get; private set; }

        public MachinesViewModel MachinesModel
        {
            get { return machinesModel; }
        }

        public ILoginViewModel LoginModel
        {
            get { return loginViewModel; }
        }

        /// <summary>
        /// Only messageBox, deployHost and navHost are checked for null; the other arguments are
        /// stored or passed to MachinesViewModel as given.
        /// </summary>
        public EndpointsViewModel(ILoginViewModel loginViewModel, IMessageBox messageBox, IDeployHost deployHost, INavHost navHost, IDispatcher dispatcher, IDialogHost dialogHost, IProbeHost probeHost, IActiveDirectoryService adService, CancellationToken cancelToken)
        {
            if (messageBox == null)
            {
                throw new ArgumentNullException("messageBox");
            }

            if (deployHost == null)
            {
                throw new ArgumentNullException("deployHost");
            }

            if (navHost == null)
            {
                throw new ArgumentNullException("navHost");
            }

            this.loginViewModel = loginViewModel;

            machinesModel = new MachinesViewModel(adService, messageBox, dispatcher, dialogHost, probeHost, cancelToken);
            // Lets AnyMachines and Selected changes be raised again under this class's names.
            machinesModel.PropertyChanged += MachinesModel_PropertyChanged;

            this.messageBox = messageBox;

            this.deployHost = deployHost;
            // Readiness feeds CanInstall and InstallToolTip, so its changes are forwarded.
            this.deployHost.PropertyChanged += OnDeployHostPropertyChanged;

            this.navHost = navHost;
            this.dialogHost = dialogHost;

            InstallCommand = new MenuItemViewModel
            {
                Text = "Install",
                Command = new ActionCommand
                {
                    Action = DeployWithPrompt
                }
            };

            UninstallCommand = new MenuItemViewModel
            {
                Text = "Uninstall",
                Command = new ActionCommand
                {
                    Action = UninstallWithPrompt
                }
            };

            // Bound directly to probeHost.Cancel; this class keeps no state for it.
            CancelCommand = new ActionCommand
            {
                Action = probeHost.Cancel
            };

            BackCommand= new ActionCommand
            {
                Action = ExecuteBackCommand
            };            
        }

        private void OnDeployHostPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsReady is the only deployHost property that CanInstall and InstallToolTip read.
            if(e.PropertyName == "IsReady")
            {
                FirePropertyChanged("CanInstall");
                FirePropertyChanged("InstallToolTip");
            } 
        }

        public bool AnyMachines 
        {
            get
            {
                return machinesModel.HasItems;
            }
        }

        public bool CanInstall
        {
            get 
            {
                // Both a ready installer host and at least one selected machine are needed.
                return deployHost.IsReady && machinesModel.Selected;
            }
        }

        public string InstallToolTip
        {
            get
            {
                if (CanInstall)
                {
                    return "Click to begin installation.";
                }

                // Readiness is checked before selection, so with downloads pending and nothing
                // selected the downloads message wins.
                if (!deployHost.IsReady)
                {
                    return "Installer downloads are in progress, please try again shortly.";
                }

                return "Please Select one or more endpoints to install.";
            }
        }

        public string UninstallToolTip
        {
            get
            {
                if (!machinesModel.Selected)
                {
                    return "Please Select one or more endpoints to uninstall.";
                }

                return "Click to begin uninstall";
            }
        }

        public IEnumerable<EndpointMachineViewModel> CurrentlySelectedMachines
        {
            // ToList takes a snapshot, but each read re-runs the query, so the proxy loop and the
            // Deploy call in DeployWithPrompt each get their own list.
            get 
            {
                //Skip machines that still have a deployment in progress.
                return machinesModel.FilteredMachines.Where(m => m.IsSelected && !m.Deployments.Any(t => !t.IsComplete)).ToList();
            }
        } 

        public bool Clear()
        {
            return machinesModel.Clear();
        }

        public void IncludeAD()
        {
            machinesModel.IncludeAD();
        }

        public void ExcludeAD()
        {
            machinesModel.ExcludeAD();
        }

        private bool BlockUninstallOnSyslogProxyMachines()
        {
            // True means the alert was shown and the caller stops.
            var popUp = false;
            if (machinesModel.HasSyslogProxyMachinesSelected)
            {
                popUp = true;
                var machinesWithSelectedSyslogProxy = machinesModel.GetSelectedSyslogProxyMachines().ToList();
                var errorMachineNamesString = new StringBuilder();
                var pluralSuffix = string.Empty;
                
                // One machine "A" gives "Unable to remove A Syslog Communication Endpoint"; two or
                // more start on a new line, list one host per line, and add the "s".
                if (machinesWithSelectedSyslogProxy.Count() == 1)
                    errorMachineNamesString.Append(machinesWithSelectedSyslogProxy[0].Machine.HostName);
                else
                {
                    errorMachineNamesString.Append(Environment.NewLine);
                    foreach (var machine in machinesWithSelectedSyslogProxy)
                        errorMachineNamesString.Append(machine.Machine.HostName + Environment.NewLine);
                    pluralSuffix = "s";
                }    
                
                messageBox.Alert(string.Format("Unable to remove {0} Syslog Communication Endpoint{1}", errorMachineNamesString, pluralSuffix), "Error");                
            }
            return popUp;
        }
        public void UninstallWithPrompt()
        {
            if (BlockUninstallOnSyslogProxyMachines())
            {
                return;
            }

            // Proxy options are off and hidden because uninstall does not use them.
            var model = new NetworkCredViewModel();
            model.UseProxy = false;
            model.ShowUseProxy = false;
            var dialogModel = new Credentials(model);

            var result = dialogHost.ShowDialog(dialogModel);
            // Only an explicit true result continues; any other result does nothing.
            if (result == true)
            {

                // Answering No returns after the credentials were entered, with nothing written or
                // queued.
                if (!messageBox.YesNo("Are you sure you want to uninstall the selected agent(s)? ", "Confirmation"))
                {
                    return;
                }

                // Write the hashed uninstall token. Non-fatal if it fails.
                try
                {
                    var uninstallKeyPath = Path.Combine(DrameRex.Business.Common.RemotePushInstallDirectory, GlobalStrings.UninstallDatFile);
                    // Work factor 12; bcrypt puts a fresh salt in its output, so the same token
                    // hashes differently on each run.
                    var hashedToken = BCrypt.Net.BCrypt.HashPassword(loginViewModel.AccountToken, 12);
                    File.WriteAllText(uninstallKeyPath, hashedToken, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not generate EAUninstall.dat. Uninstall will not be performed on machines where Tamper Protection is enabled.", ex);
                }

                // Navigation happens before the hand-off, and RemoveDuplicates runs before
                // CurrentlySelectedMachines is read, so the list passed on is deduplicated.
                navHost.ChangeScreen(CurrentScreenEnum.Tasks);
                machinesModel.RemoveDuplicates();
                deployHost.Uninstall(model, CurrentlySelectedMachines);
            }
        }

        public void DeployWithPrompt()
        {
            var model = new NetworkCredViewModel();
            // The proxy checkbox starts checked, and is only enabled, when the login used a proxy.
            model.UseProxy = LoginModel.UseProxy;
            model.EnableUseProxy = LoginModel.UseProxy;
            model.ShowUseProxy = true;
            var dialogModel = new Credentials(model);
            
            var result = dialogHost.ShowDialog(dialogModel);
            if (result == true)
            {
                navHost.ChangeScreen(CurrentScreenEnum.Tasks);

                machinesModel.RemoveDuplicates();
                foreach(var machine in CurrentlySelectedMachines)
                {
                    // The dialog's choice, not the login setting, decides which branch each
                    // machine takes.
                    if(!model.UseProxy)
                    {
                        // Clears the server, user, password and port; NebulaProxyBypassOnLocal
                        // keeps its previous value.
                        machine.Machine.NebulaProxyServer = string.Empty;
                        machine.Machine.NebulaProxyUser = string.Empty;
                        machine.Machine.NebulaProxyPassword = string.Empty;
                        machine.Machine.NebulaProxyPort = string.Empty;
                    }
                    else
                    {
                        // A new encryptor, with its key derived from the token, is built for each
                        // machine.
                        var encryption = new AESEncryption();
                        var accountToken = loginViewModel.AccountToken;
                        if (string.IsNullOrWhiteSpace(accountToken))
                        {
                            // Throwing here leaves machines earlier in the loop already updated,
                            // with the Tasks screen shown and Deploy not called.
                            throw new ApplicationException("Configuration Error: Account Token missing.");
                        }
                        encryption.Key = AESEncryption.GetEncryptionKey(accountToken);

                        machine.Machine.NebulaProxyServer = LoginModel.ProxyUrl;
                        // A null password is stored as empty; otherwise it is turned into plain
                        // text and stored only in encrypted form.
                        machine.Machine.NebulaProxyPassword = LoginModel.ProxyPassword == null ? string.Empty : encryption.Encrypt(SecureStringToString(LoginModel.ProxyPassword));
                        machine.Machine.NebulaProxyUser = LoginModel.ProxyUser;
                        machine.Machine.NebulaProxyPort = LoginModel.ProxyPort;
                        // Stored as the bool's text, "True" or "False".
                        machine.Machine.NebulaProxyBypassOnLocal = LoginModel.ProxyBypassOnLocal.ToString();
                    }
                }
                // CurrentlySelectedMachines is evaluated again here, after the loop.
                deployHost.Deploy(model, CurrentlySelectedMachines);
            }
        }

        private string SecureStringToString(System.Security.SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                // Copies the secure text into an unmanaged Unicode buffer, then builds a managed
                // string from it; the finally block zeroes and frees that buffer even if the copy
                // throws.
                valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(value);
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        public bool Export(string exportFileLocation)
        {
            return machinesModel.Export(exportFileLocation);
        }

        public void AddMachine(ITargetMachine machine)
        {
            machinesModel.AddMachine(machine);
        }
        
        void MachinesModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwarded under the same name for bindings on this view model.
            if (e.PropertyName == "AnyMachines")
            {
                FirePropertyChanged("AnyMachines");
            }

            // The selection affects CanInstall, so the install button and both tooltips are
            // refreshed.
            if (e.PropertyName == "Selected")
            {
                FirePropertyChanged("CanInstall");
                FirePropertyChanged("InstallToolTip");
                FirePropertyChanged("UninstallToolTip");
            }
        }

        private void ExecuteBackCommand()
        {
            // Back always returns to the Home screen, whatever screen came before.
            navHost.ChangeScreen(CurrentScreenEnum.Home);
        }
    }

}
