/*
 * One-way binding converter that upper-cases string values and passes any other value through
 * unchanged.
 */
using System;
using System.Windows.Data;

namespace EndpointAgentDeploymentTool.Converters
{
    public class StringToUpperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is string)
            {
                // string.ToUpper() with no argument uses the current culture, not the culture
                // passed to Convert.
                return ((string)value).ToUpper();
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back always yields null.
            return null;
        }
    }
}
