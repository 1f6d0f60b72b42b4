using Common.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Documents;

namespace Common.Converters
{
    public class TypeConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Dictionary mapping session integer to a human readable string
        /// </summary>
        Dictionary<int, string> SessionTypes;

        /// <summary>
        /// Constructor
        /// </summary>
        public TypeConverter()
        {
            // Keys are the integer values of SESSION_TYPE, so Convert can look up any boxed number
            // or enum without casting to the enum first. Each type may be added once; a duplicate
            // key would make Add throw when the converter is created.
            SessionTypes = new Dictionary<int, string>();
            SessionTypes.Add((int)SESSION_TYPE.ONE_TO_ONE, Resources.type_private);
            SessionTypes.Add((int)SESSION_TYPE.CONFERENCE, Resources.type_conference);
            SessionTypes.Add((int)SESSION_TYPE.RADIO, Resources.type_radio);
            SessionTypes.Add((int)SESSION_TYPE.ADHOC, Resources.type_adhoc);
            SessionTypes.Add((int)SESSION_TYPE.PRIVATE_GROUP, Resources.type_private_group);
            SessionTypes.Add((int)SESSION_TYPE.ANY, Resources.type_any);
            SessionTypes.Add((int)SESSION_TYPE.OTHER, Resources.type_other);
            SessionTypes.Add((int)SESSION_TYPE.BROADCAST, Resources.type_broadcast);
            SessionTypes.Add((int)SESSION_TYPE.GR_BROADCAST, Resources.type_group_broadcast);
        }

        /// <summary>
        /// Convert method for IValueconverter, used the see the human readable string instead of an int value
        /// </summary>
        /// <param name="value">The session type integer value provided from bindings</param>
        /// <param name="targetType">The desired output type NA</param>
        /// <param name="parameter">Optional parameters provided from the UI NA</param>
        /// <param name="culture">Output Culture NA</param>
        /// <returns>A string of the human readable session type from the provided integer</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts empty, but TryGetValue always overwrites it and sets it to null on a miss, so
            // an unknown code such as 5 or 6 gives a null display value rather than an empty
            // string.
            string s = string.Empty;

            // Attempt to read the corresponding string from the session types dictionary
            SessionTypes.TryGetValue(System.Convert.ToInt32(value), out s);

            // A null value becomes 0 through Convert.ToInt32 and so shows the OTHER label; a value
            // that cannot convert to an int throws instead.
            return s;
        }

        /// <summary>
        /// Convert method for IMultivalueconverter, used to see the human readable string instead of an int value
        /// </summary>
        /// <param name="values">a list of the session type integer values provided from bindings</param>
        /// <param name="targetType">The desired output type NA</param>
        /// <param name="parameter">Optional parameters provided from the UI NA</param>
        /// <param name="culture">Output Culture NA</param>
        /// <returns>a list of human readable strings of the session type from the provided integers</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // One entry is produced per input value and in the same order, so callers can match
            // labels to their bindings by position.
            List<string> list = new List<string>();

            foreach(object v in values)
            {
                // Attempt to read the corresponding string from the session types dictionary
                string s;
                // An unknown code adds null to the list instead of skipping it, which keeps the
                // positions aligned.
                SessionTypes.TryGetValue(System.Convert.ToInt32(v), out s);
                list.Add(s);
            }

            return list;
        }

        /// <summary>
        /// The session type text is display only and is never turned back into a number.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
