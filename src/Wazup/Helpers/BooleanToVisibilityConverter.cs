using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace  Wazup.Helpers
{
    /// <summary>
    /// Converts a boolean value to a System.Windows.Visibility value.
    /// </summary>
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value when binding to a property.
        /// </summary>
        /// <param name="value">The value that has been passed by the user interface.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The parameter passed by the binding engine.</param>
        /// <param name="culture">The CultureInfo object that represents the
        /// culture that is used in the converter.</param>
        /// <returns>
        /// <c>Visibility.Visible</c> if <paramref name="value" /> is <c>true</c>.
        /// <c>Visibility.Collapsed</c> if <paramref name="value" /> is <c>false</c>.
        /// </returns>
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Null or non-bool values count as false, so they give Collapsed before any reversal.
            bool val = false;

            if (value is bool)
            {
                val = (bool)value;
            }
            else if (value is bool?)
            {
                val = ((bool?)value).GetValueOrDefault();
            }

            // Reverse using a converter parameter.
            if (parameter != null)
            {
                // The parameter must be a string such as "True" or "False" (case-insensitive);
                // other strings throw FormatException, other types InvalidCastException.
                if (bool.Parse((string)parameter))
                {
                    val = !val;
                }
            }

            return val ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Anything other than Visible, including null, maps to false before reversal.
            bool val = value is Visibility && (Visibility)value == Visibility.Visible;

            if (parameter != null)
            {
                // Uses ToString, so a bool parameter is accepted here as well as a string.
                if (bool.Parse(parameter.ToString()))
                {
                    val = !val;
                }
            }

            return val;
        }
    }
}
