using System.ComponentModel;
using System.Windows;
using EndpointAgentDeploymentTool.ViewModels;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    /// <summary>
    /// Closes a dialog window with the result its DialogViewModelBase sets, whenever that data
    /// context is given to the window.
    /// </summary>
    public static class DialogResultHelper
    {
        #region Methods
        /// <summary>
        /// Makes window follow DialogResult of each DialogViewModelBase set as its DataContext.
        /// </summary>
        public static void Attach(Window window)
        {
            PropertyChangedEventHandler handler = (sender, e) =>
            {
                var viewModel = (DialogViewModelBase)sender;
                if (e.PropertyName == nameof(DialogViewModelBase.DialogResult) && viewModel.DialogResult != null && window.IsVisible)
                {
                    window.DialogResult = viewModel.DialogResult;
                }
            };
            window.DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is DialogViewModelBase oldModel)
                {
                    oldModel.PropertyChanged -= handler;
                }
                if (e.NewValue is DialogViewModelBase newModel)
                {
                    newModel.PropertyChanged += handler;
                }
            };
        }
        #endregion
    }
}
