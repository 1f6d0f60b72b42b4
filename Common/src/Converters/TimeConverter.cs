/*
 * Formats milliseconds as minutes:seconds, one way only. ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace Common.Converters
{
    public class TimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // "mm" is the minutes component, so hours are dropped. 3,723,000 ms (1 h 2 min 3 s)
            // shows as "02:03".
            return TimeSpan.FromMilliseconds(System.Convert.ToInt64(value)).ToString(@"mm\:ss");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
