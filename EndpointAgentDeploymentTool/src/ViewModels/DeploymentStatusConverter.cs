using System;
using System.Globalization;

namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// Turns a target's task flags into its status text: Canceled, Failed, Complete, Installing,
    /// Uninstalling or Queued, in that order of precedence. values[0] is the TargetMachineViewModel.
    /// </summary>
    public class DeploymentStatusConverter
    {
        #region Methods
        /// <summary>
        /// Status text of the target in values[0]; empty for anything else.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var target = values != null && values.Length > 0 ? values[0] as TargetMachineViewModel : null;
            if (target == null)
                return string.Empty;
            if (target.IsCanceled)
                return "Canceled";
            if (target.IsFailure)
                return "Failed";
            if (target.IsComplete)
                return "Complete";
            if (target.IsInstalling)
                return "Installing";
            if (target.IsUninstalling)
                return "Uninstalling";
            if (target.IsQueued)
                return "Queued";
            return string.Empty;
        }

        #endregion
    }
}
