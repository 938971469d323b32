using System.Windows;
using EndpointAgentDeploymentTool.UIHelpers;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Picks the organizational units the endpoint list is filtered on; its
    /// ADFilterSelectorViewModel data context decides the result.
    /// </summary>
    public partial class ADFilterSelector : Window
    {
        /// <summary>
        /// Creates the dialog; the caller sets the data context.
        /// </summary>
        public ADFilterSelector()
        {
            InitializeComponent();
            DialogResultHelper.Attach(this);
        }
    }
}
