using log4net;
using log4net.Config;
using Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// Generic request builder
    /// Make sure to call 'ClearRequest()' everytime
    /// 'Print()' a request for testing won't get String value
    /// After a successful request is built, calling 'GetRequest()'
    /// should return a valid Json string of the JObject built
    /// </summary>
    public class RequestBuilder : IRequestBuilder
    {
        private IDictionary<FIELDS, string> fieldsMap;
        private JObject request;
        private int fieldsCount;
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Setup the RequestBuilder by initializing the JObject
        /// and calling FillFieldsMap
        /// </summary>
        public RequestBuilder()
        {
            // This reloads log4net configuration each time a builder is constructed.
            XmlConfigurator.Configure();

            request = new JObject();
            FillFieldsMap();
            fieldsCount = 0;
        }

        /// <summary>
        /// Create a new JObject
        /// </summary>
        public void ClearRequest()
        {
            // The count has to be reset along with the object, or FieldsCount would include fields
            // from the previous request.
            request = new JObject();
            fieldsCount = 0;
        }

        /// <summary>
        /// The default indented formatting differs from the compact string that GetRequest returns.
        /// </summary>
        public string Print()
        {
            return request.ToString();
        }

        /// <summary>
        /// If the name already exists, the first value is kept and the count is unchanged. Call
        /// UpdateField to overwrite it.
        /// </summary>
        public void AddField<T>(ValuePair<T> pair)
        {
            if (!request.ContainsKey(pair.Name))
            {
                request.Add(pair.Name, JToken.FromObject(pair.Value));
                fieldsCount++;
            }
        }
     
        /// <summary>
        /// Replacing removes the field and adds it again, so it moves to the end of the JSON
        /// object. The count only grows when the name is new.
        /// </summary>
        public void UpdateField<T>(ValuePair<T> pair)
        {
            if (request.ContainsKey(pair.Name))
            {
                request.Remove(pair.Name);
                request.Add(pair.Name, JToken.FromObject(pair.Value));
            }
            else
            {
                AddField(pair);
            }
        }

        public int FieldsCount()
        {
            return fieldsCount;
        }

        /// <summary>
        /// Makes sure the 'command' field is set
        /// </summary>
        /// <returns>Json string based on created JObject</returns>
        public string GetRequest()
        {
            // Any request without the mapped command name throws, even if every other field is
            // set.
            if (request.ContainsKey(GetFieldName(FIELDS.COMMAND)))
            {
                return JsonConvert.SerializeObject(request, Formatting.None);
            }

            logger.Error("Request 'command' field not set");
            throw new Exception("Request 'command' field not set.");
        }

        /// <summary>
        /// A field missing from fieldsMap gives null, because TryGetValue leaves output at its
        /// default.
        /// </summary>
        public string GetFieldName(FIELDS field)
        {
            string output;
            fieldsMap.TryGetValue(field, out output);
            return output;
        }

        /// <summary>
        /// Make sure to add every field that the client version is aware of to
        /// the map. Otherwise fields are left as their original enum name
        /// </summary>
        private void FillFieldsMap()
        {
            fieldsMap = new Dictionary<FIELDS, string>();
            fieldsMap.Add(FIELDS.SESSION_ID, "session_id");
            fieldsMap.Add(FIELDS.TIME_START, "time_start");
            fieldsMap.Add(FIELDS.TOKEN, "token");
            fieldsMap.Add(FIELDS.COMMAND, "command");
            fieldsMap.Add(FIELDS.USERNAME, "username");
            fieldsMap.Add(FIELDS.PASSWORD, "password");
            fieldsMap.Add(FIELDS.USERSFILTER, "users");
            fieldsMap.Add(FIELDS.FILTERS, "filters");
            fieldsMap.Add(FIELDS.SEQUENCE, "sequence_id");
            fieldsMap.Add(FIELDS.TYPE, "session_type");
            fieldsMap.Add(FIELDS.TIME_END, "time_end");
            fieldsMap.Add(FIELDS.RECIPIENT_ID, "receiver_id");
            fieldsMap.Add(FIELDS.USER_ID, "user_id");
            fieldsMap.Add(FIELDS.VERSION, "version");
            fieldsMap.Add(FIELDS.SPANS, "spans");
        }
    }
}
