using log4net;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Windows.Data;

namespace Common.Converters
{
    public class ResponseConverter<T>
    {
        public T Convert(byte[] response)
        {
            String temp = Encoding.UTF8.GetString(response);
            T responsePacket = JsonConvert.DeserializeObject<T>(temp);
            return responsePacket;
        }
    }

	public class ArchiverResponseConverter<T>
	{
		public T Convert(string response)
		{
			T responsePacket = JsonConvert.DeserializeObject<T>(response);
			return responsePacket;
		}
	}

    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? parameter : Binding.DoNothing;
        }
    }
}
