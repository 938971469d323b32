using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    /// <summary>
    /// Attached SecurePassword of a PasswordBox, kept equal to what is typed, so that a view model's
    /// SecureString can be bound to it (Mode=OneWayToSource).
    /// </summary>
    public static class PasswordBoxHelper
    {
        #region Fields
        /// <summary>
        /// The typed password; bind it to the view model's SecureString property.
        /// </summary>
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.RegisterAttached(
            "SecurePassword",
            typeof(SecureString),
            typeof(PasswordBoxHelper),
            new PropertyMetadata(null));
        #endregion

        #region Constructors
        /// <summary>
        /// The class handler is registered when XAML first touches the attached property.
        /// </summary>
        static PasswordBoxHelper()
        {
            EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnPasswordChanged));
        }
        #endregion

        #region Methods
        /// <summary>Gets the attached password.</summary>
        public static SecureString GetSecurePassword(PasswordBox target)
        {
            return (SecureString)target.GetValue(SecurePasswordProperty);
        }

        /// <summary>Sets the attached password.</summary>
        public static void SetSecurePassword(PasswordBox target, SecureString value)
        {
            target.SetValue(SecurePasswordProperty, value);
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            // SetCurrentValue keeps the binding in place.
            box.SetCurrentValue(SecurePasswordProperty, box.SecurePassword);
        }
        #endregion
    }
}
