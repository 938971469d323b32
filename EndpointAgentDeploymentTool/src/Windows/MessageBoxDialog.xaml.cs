using System.Windows;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Message dialog in the application's look: OK, Yes give true; No, Cancel and closing give false.
    /// </summary>
    public partial class MessageBoxDialog : Window
    {
        /// <summary>
        /// Shows message under caption with the buttons of the given kind.
        /// </summary>
        public MessageBoxDialog(string message, string caption, MessageBoxButton buttons)
        {
            InitializeComponent();
            Title = caption;
            MessageText.Text = message;
            OkButton.Visibility = buttons == MessageBoxButton.OK || buttons == MessageBoxButton.OKCancel ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = buttons == MessageBoxButton.OKCancel ? Visibility.Visible : Visibility.Collapsed;
            YesButton.Visibility = NoButton.Visibility = buttons == MessageBoxButton.YesNo ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
