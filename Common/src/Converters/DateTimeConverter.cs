using System;
using System.Windows.Data;

namespace Common.Converters
{
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String time = string.Empty;

            TimeSpan ts = TimeSpan.FromMilliseconds(System.Convert.ToInt64(value));
            var dt = new DateTime(1970, 1, 1) + ts;
            DateTime dtl = dt.ToLocalTime();
            time = dtl.ToString("MM/dd/yyyy hh:mm:ss tt");
            return time;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double u; 
            DateTime d = (DateTime)value;
            d = d.ToUniversalTime();
            u = d.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return u;
        }
    }
}
