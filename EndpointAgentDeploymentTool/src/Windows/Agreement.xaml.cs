using System.Windows;
using EndpointAgentDeploymentTool.UIHelpers;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Licence agreement dialog: I Agree closes it with true, Disagree or closing with false.
    /// </summary>
    public partial class Agreement : Window
    {
        /// <summary>
        /// Creates the dialog; its DialogViewModelBase data context decides the result.
        /// </summary>
        public Agreement()
        {
            InitializeComponent();
            DialogResultHelper.Attach(this);
        }
    }
}
