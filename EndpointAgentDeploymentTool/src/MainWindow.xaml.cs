/*
 * Main window that builds the shared services and view models by hand and binds the top ViewModel
 * as DataContext. It forwards command-line arguments, the load event and the close event to that
 * ViewModel.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Common.Logging;
using DrameRex.Business;
using DrameRex.Business.LocalMachineDeployment;
using DrameRex.Business.NebulaCommunication;
using DrameRex.Business.Services;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created and owned by the window. Its token goes to each component, while ViewModel
        /// receives the source itself.
        /// </summary>
        private readonly CancellationTokenSource _applicationCancellationToken;

        public MainWindow()
        {
            InitializeComponent();

            WpfDialogHost wpfDialogHost = new WpfDialogHost(this);
            WpfDefaultDispatcher wpfDefaultDispatcher = new WpfDefaultDispatcher();
            WpfMessageBoxHelper messageBox = new WpfMessageBoxHelper(wpfDialogHost, this);

            //! This cancellation source and token are for the whole application.  They are then passed to each component.
            //! If you wish to cancel a specific method, create a token source within that method, but pass this same token to all the subsequent classes.
            //! Please don't break the chain.
            _applicationCancellationToken = new CancellationTokenSource();

            // One communication instance is shared by the accounts service, the login view model,
            // the deploy technique manager and ViewModel.
            var nebulaCommunication = new DrameRex.Business.NebulaCommunication.NebulaCommunication(_applicationCancellationToken.Token);
            var accountsService = new OneViewService(_applicationCancellationToken.Token, nebulaCommunication);
            var loginVM = new LoginViewModel(messageBox, nebulaCommunication, accountsService, _applicationCancellationToken.Token);
            var deployTechniqueManager = new DeployTechniqueManager(nebulaCommunication, new DnDSettings(), messageBox, _applicationCancellationToken.Token);

            // Takes the login view model and the deploy technique manager built above, so those
            // must be created first.
            var machineTasksVM = new MachineTasksViewModel(loginVM, wpfDefaultDispatcher, deployTechniqueManager, messageBox, _applicationCancellationToken.Token);
            ViewModel = new ViewModel(messageBox, wpfDefaultDispatcher, wpfDialogHost, nebulaCommunication, accountsService, loginVM, deployTechniqueManager, machineTasksVM, _applicationCancellationToken);
            this.DataContext = ViewModel;
            // A stored proxy setting with a user name switches on DoSetProxy at construction.
            if (loginVM.UseProxy && !string.IsNullOrEmpty(loginVM.ProxyUser))
            {
                loginVM.DoSetProxy = true;
            }
        }

        private ViewModel ViewModel { get; set; }

        public void ProcessArgs(string[] args)
        {
            ViewModel?.ProcessCommandLineArgs(args);
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // The window closes only when ViewModel exists and CanShutDown agrees, after
            // PrepForClose(true) runs. Otherwise the close is cancelled.
            if (ViewModel != null && ViewModel.CanShutDown())
            {
                ViewModel.PrepForClose(true);
            }
            else if (e != null)
            {
                e.Cancel = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once the window has loaded, which is after App startup has called ProcessArgs.
            ViewModel?.ShowAgreement();
        }
    }
}
