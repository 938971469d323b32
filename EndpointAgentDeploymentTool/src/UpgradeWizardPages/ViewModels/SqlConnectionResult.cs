using System.Runtime.CompilerServices;
using System.Windows;
using DrameRex.Migration;
using System.Windows.Controls;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Pages;
using DrameRex.Migration.Dto;
using System.Threading.Tasks;
using DrameRex.Domain;
using System.Data.SqlClient;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels
{
    /// <summary>
    /// Outcome of one SQL connection attempt. Message is only meaningful on failure; nothing here
    /// sets it, so it stays null unless assigned.
    /// </summary>
    public class SqlConnectionResult
    {
        /// <summary>
        /// Task succeeded or not.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Message that describes the task failure reason.
        /// </summary>
        public string Message { get; set; }
    }
}
