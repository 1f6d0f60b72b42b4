/*
 * Deserializes server JSON into type T, from UTF-8 bytes or from a string. Also holds a
 * radio-button style converter that binds an enum value to a boolean.
 */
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
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(response));
        }
    }

	public class ArchiverResponseConverter<T>
	{
		public T Convert(string response)
		{
			return JsonConvert.DeserializeObject<T>(response);
		}
	}

    public class EnumBooleanConverter : IValueConverter
    {
        /// <summary>
        /// True when the bound value equals the converter parameter, so only the control whose
        /// parameter matches is checked. The value must not be null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing, so the source keeps the value set by whichever
            // control became checked.
            return (bool)value ? parameter : Binding.DoNothing;
        }
    }
}
