/*
 * Code-behind for the SQL connection wizard page. Opening the database drop-down calls into the
 * ConnectToSqlViewModel held in DataContext.
 */
using System;
using EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels;
using System.Windows.Controls;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Pages
{
    /// <summary>
    /// Interaction logic for ConnectToSqlPage.xaml
    /// </summary>
    public partial class ConnectToSqlPage : UserControl
    {
        public ConnectToSqlPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A DataContext of another type throws InvalidCastException, and a null DataContext throws
        /// NullReferenceException.
        /// </summary>
        private void Database_DropDownOpened(object sender, EventArgs e)
        {
            ((ConnectToSqlViewModel)DataContext).Database_DropDownOpened();
        }
    }
}
