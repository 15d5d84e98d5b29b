/*
 * One-way WPF converter that shows an element only when the bound value equals the converter
 * parameter and otherwise hides it, keeping its layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GCHawkFirmwareUpgrader.Converters
{
    public class CalibrationStatusToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be non-null, and parameter must be of the same type, such as an x:Static
            // enum member; a plain string never equals an enum value.
            if (value.Equals(parameter))
            { return Visibility.Visible; }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
