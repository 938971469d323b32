using System.Windows;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Collects the addresses, ranges and host names to scan; Scan closes it with true.
    /// </summary>
    public partial class IPAddresses : Window
    {
        /// <summary>
        /// Creates the dialog over the given criteria.
        /// </summary>
        public IPAddresses(IPAddressesViewModel viewModel)
        {
            InitializeComponent();
            DialogResultHelper.Attach(this);
            DataContext = viewModel;
        }
    }
}
