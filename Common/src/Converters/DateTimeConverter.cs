/*
 * Converts between epoch milliseconds and a local date-time string for WPF bindings. Convert
 * formats the milliseconds as a local time, and ConvertBack turns a DateTime back into UTC epoch
 * milliseconds as a double.
 */
using System;
using System.Windows.Data;

namespace Common.Converters
{
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(System.Convert.ToInt64(value));
            // This DateTime has an unspecified Kind, which ToLocalTime treats as UTC. So 0 ms
            // becomes midnight UTC on 1 Jan 1970, shifted to the machine's time zone.
            var dt = new DateTime(1970, 1, 1) + ts;
            DateTime dtl = dt.ToLocalTime();
            return dtl.ToString("MM/dd/yyyy hh:mm:ss tt");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime d = (DateTime)value;
            d = d.ToUniversalTime();
            return d.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
