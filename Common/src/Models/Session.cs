/*
 * A session model for UI binding. session_name, duration and session_type raise PropertyChanged
 * only when their value changes; the other properties never do. Callers call one Initialize
 * overload, both of which end in GeneralInitialize to set the time window, the more-data flag and
 * defaults. Then SetBursts either appends bursts or replaces them, and may rewrite a one-to-one
 * name using the first burst's talker.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Common.Models
{
    public class Session : INotifyPropertyChanged
    {
        private string _session_name;
        private double _duration;
        private SESSION_TYPE _session_type;
        /// <summary>
        /// Set only by GeneralInitialize. It decides whether SetBursts appends bursts or replaces
        /// them.
        /// </summary>
        private bool has_more_data;
        public string session_name 
		{ 
			get
			{
				return _session_name;
			}
			set
			{
				if (_session_name != value)
				{
					_session_name = value;
					NotifyPropertyChanged("session_name");
				}
			}
		}
        public ulong time_start { get; set; }					// ms
        public ulong time_end { get; set; }
        public ulong session_id { get; set; }
        public ulong receiver_id { get; set; }
        public List<Burst> bursts { get; set; }
        public List<User> talkers { get; set; }
		public ulong next_start_time { get; set; }					// ms
        public double duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    NotifyPropertyChanged("duration");
                }
            }
        }
        public SESSION_TYPE session_type
        {
            get
            {
                return _session_type;
            }
            set
            {
                if (_session_type != value)
                {
                    _session_type = value;
                    NotifyPropertyChanged("session_type");
                }
            }
        }
		public bool is_encrypted { get; set; }

		public void Initialize(UserSessionInfo info, ulong s_time, ulong e_time, bool hasMoreData)
        {
            this.session_id = info.session_id;
            this.session_type = info.session_type;
            this.receiver_id = info.receiver_id;
            this.duration = info.duration;
            // Reading info.session_name runs that class's getter, so any composed name is what
            // gets stored here.
            this.session_name = info.session_name;
			GeneralInitialize(s_time, e_time, hasMoreData);
		}

        public void Initialize(BasicSessionInfo info, ulong s_time, ulong e_time, bool hasMoreData)
        {
            this.session_id = info.session_id;
            this.session_type = info.session_type;
            this.receiver_id = info.receiver_id;
            // Both values are milliseconds, so 1000 and 4000 give 3000. e_time must not be below
            // s_time, since ulong subtraction would wrap to a huge value.
            this.duration = e_time - s_time;
			this.session_name = info.session_name;
			this.next_start_time = s_time;
			this.is_encrypted = info.is_encrypted;
			GeneralInitialize(s_time, e_time, hasMoreData);
        }

		private void GeneralInitialize(ulong s_time, ulong e_time, bool hasMoreData)
		{
			this.time_start = s_time;
			this.time_end = e_time;
			this.has_more_data = hasMoreData;
			// Existing bursts are kept, so a second Initialize does not discard them.
			if (bursts == null) bursts = new List<Burst>();
			// A single space instead of null keeps the Contains check in SetBursts from failing.
			if (session_name == null) session_name = " ";
		}
        
        public void SetBursts(List<Burst> b)
		{
			// When more data is expected, new bursts are appended. Otherwise the old list is
			// cleared, so any holder of it sees it empty, and the caller's list becomes the
			// session's list.
			if (has_more_data)
				bursts.AddRange(b);
			else
			{
				bursts.Clear();
				bursts = b;
			}

            // For a one-to-one name containing the undefined-title resource, text before the first
            // '<' is replaced by the first burst's talker name, so "… <--> Bob" becomes "Ann <-->
            // Bob". The name must contain '<' and bursts must be non-empty.
            if (session_name.Contains(Properties.Resources.title_undefined))
            {
                if (session_type == SESSION_TYPE.ONE_TO_ONE)
                {
                    int index = session_name.IndexOf('<');
                    session_name = session_name.Substring(index);
                    session_name = bursts[0].talker_name + " " + session_name;
                }
                

            }
		}

		public event PropertyChangedEventHandler PropertyChanged;
 
        /// <summary>
        /// Raises the event only when there are subscribers.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
