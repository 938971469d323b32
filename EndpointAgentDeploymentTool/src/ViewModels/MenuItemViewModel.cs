using System.Windows.Input;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.ViewModels
{
    /// <summary>
    /// One button of a menu or action panel: its text, the command it runs with its parameter,
    /// and whether it is enabled and shown.
    /// </summary>
    public class MenuItemViewModel : NotifyPropertyChangedBase
    {
        #region Fields
        private string text;
        private ICommand command;
        private object parameter;
        private bool isEnabled;
        private bool isVisible;
        #endregion

        #region Properties
        /// <summary>Caption of the item.</summary>
        public string Text
        {
            get { return text; }
            set { text = value; FirePropertyChanged(nameof(Text)); }
        }

        /// <summary>Command run when the item is clicked.</summary>
        public ICommand Command
        {
            get { return command; }
            set { command = value; FirePropertyChanged(nameof(Command)); }
        }

        /// <summary>Parameter handed to Command.</summary>
        public object Parameter
        {
            get { return parameter; }
            set { parameter = value; FirePropertyChanged(nameof(Parameter)); }
        }

        /// <summary>Whether the item can be clicked.</summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; FirePropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>Whether the item is shown.</summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; FirePropertyChanged(nameof(IsVisible)); }
        }
        #endregion
    }
}
