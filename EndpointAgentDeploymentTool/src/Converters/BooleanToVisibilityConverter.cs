/*
 * One-way binding converter from bool to Visibility that can also be written inline in XAML as a
 * markup extension, without declaring it as a resource.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EndpointAgentDeploymentTool.Converters
{
    public class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true gives Visible; false, null and non-bool values all give Collapsed,
            // never Hidden.
            if (true.Equals(value))
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns this instance, so every inline use gets a working converter.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
