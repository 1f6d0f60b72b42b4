/*
 * Inverts a boolean into visibility. True hides the element, and because that uses Hidden the
 * element keeps its layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Common.Converters
{
    public class ReverseBooleanToVisConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            return (bool)value ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            // Anything other than Visibility.Visible, including Collapsed or a non-Visibility
            // value, maps back to true.
            return !((value is Visibility) && (((Visibility)value) == Visibility.Visible));
        }
    }
}
