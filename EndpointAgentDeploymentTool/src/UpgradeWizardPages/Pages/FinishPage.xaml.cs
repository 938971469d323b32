/*
 * Code-behind for the wizard's finish page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Pages
{
    /// <summary>
    /// Interaction logic for FinishPage.xaml
    /// </summary>
    public partial class FinishPage : UserControl
    {
        public FinishPage()
        {
            InitializeComponent();
        }
    }
}
