using Common.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Documents;

namespace Common.Converters
{
    public class PriorityConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Dictionary mapping session integer to a human readable string
        /// </summary>
        Dictionary<SESSION_PRIORITY, string> SessionPriorities;

        /// <summary>
        /// Constructor
        /// </summary>
        public PriorityConverter()
        {
            // Keyed by the enum itself rather than int, so Convert must receive a boxed
            // SESSION_PRIORITY.
            SessionPriorities = new Dictionary<SESSION_PRIORITY, string>();
            // Every SESSION_PRIORITY member, ANY (-1) included, has a label; a new member needs a
            // line here or it shows as null.
            SessionPriorities.Add(SESSION_PRIORITY.ANY, Resources.priority_any);
            SessionPriorities.Add(SESSION_PRIORITY.NONE, Resources.priority_none);
            SessionPriorities.Add(SESSION_PRIORITY.LOW, Resources.priority_low);
            SessionPriorities.Add(SESSION_PRIORITY.NORMAL, Resources.priority_normal);
            SessionPriorities.Add(SESSION_PRIORITY.EMERGENCY, Resources.priority_emergency);
            SessionPriorities.Add(SESSION_PRIORITY.HIGH, Resources.priority_high);
            SessionPriorities.Add(SESSION_PRIORITY.URGENT, Resources.priority_urgent);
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
            // TryGetValue overwrites this, giving null for a value not in the map.
            string s = string.Empty;

            // Attempt to read the corresponding string from the session types dictionary
            SessionPriorities.TryGetValue((SESSION_PRIORITY)value, out s);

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
            // The output keeps the order and count of the bound values, with null for an unknown
            // priority.
            List<string> list = new List<string>();

            foreach (object v in values)
            {
                // Attempt to read the corresponding string from the session types dictionary
                string s;
                // Each value must unbox to SESSION_PRIORITY or int, or the whole conversion
                // throws.
                SessionPriorities.TryGetValue((SESSION_PRIORITY)v, out s);
                list.Add(s);
            }

            return list;
        }

        /// <summary>
        /// Priority labels go one way only.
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
