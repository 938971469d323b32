using System.Windows;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Asks for a user name and password into a NetworkCredViewModel; OK closes with true.
    /// </summary>
    public partial class Credentials : Window
    {
        /// <summary>
        /// Creates the dialog over the given credentials.
        /// </summary>
        public Credentials(NetworkCredViewModel viewModel)
        {
            InitializeComponent();
            DialogResultHelper.Attach(this);
            DataContext = viewModel;
        }
    }
}
