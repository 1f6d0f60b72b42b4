using System;
using System.Globalization;
using System.Windows.Data;

namespace Common.Converters
{
    /// <summary>
    /// Masks text for display with one asterisk for each character, so the length of the value
    /// still shows.
    /// </summary>
    public class PasswordConverter : IValueConverter
    {
        /// <summary>
        /// Converts the original text into *s
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws here, so the binding must always provide a value.
            string pass = value.ToString();
            string newStars = "";

            // Repeated string concatenation copies the string on each pass; for short passwords
            // this cost is small.
            foreach (char c in pass)
            {
                newStars += "*";
            }

            return newStars;
        }

        /// <summary>
        /// Converts the original text into *s
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Going back gives asterisks too, so the real text never comes back from the control
            // through this converter.
            string pass = value.ToString();
            string newStars = "";

            foreach (char c in pass)
            {
                newStars += "*";
            }

            return newStars;
        }
    }
}
