/*
 * Code-behind for the page that selects objects to migrate; its constructor only loads the XAML.
 */
using EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Pages
{
    /// <summary>
    /// Interaction logic for SelectObjectsToMigratePage.xaml
    /// </summary>
    public partial class SelectObjectsToMigratePage : UserControl
    {
        public SelectObjectsToMigratePage()
        {
            InitializeComponent();
        }
    }
}
