/*
 * Session description models. BasicSessionInfo builds a display name for one-to-one sessions from
 * user names held in the storage service, resolving that service into the inherited field on each
 * read. UserSessionInfo adds the user name to one-to-one names.
 */
using Common.Interfaces;

namespace Common.Models
{
    public class Info
    {
		protected IStorageService storage;
	}

    public class BasicSessionInfo : Info 
	{
		public ulong session_id { get; set; }
		public ulong receiver_id { get; set; }
		public ulong sender_id { get; set; }

		public SESSION_TYPE session_type { get; set; }
		public SESSION_PRIORITY session_priority { get; set; }
		public ulong time_start { get; set; }
		/// <summary>
		/// The raw stored name. The session_name getter may return a composed name in its place.
		/// </summary>
		public string session_name_private;
        public string session_name 
		{ 
			get 
			{
				// Non-one-to-one sessions, and names that already hold the "<-->" separator, come
				// back exactly as stored.
				if (session_type != SESSION_TYPE.ONE_TO_ONE || session_name_private?.Contains("<-->") == true)
				{
					return session_name_private;
				}
				// Every read of a one-to-one name creates a locator and looks up both user names,
				// so reading the name costs service calls.
				var service_locator = new BasicServiceLocator();
				storage = service_locator.GetService<IStorageService>();
				var sender_name = storage.GetUserNameFromID(sender_id);
				var receiver_name = storage.GetUserNameFromID(receiver_id);

				// A stored name of "----" shows only the receiver's name.
				if (session_name_private == "----") return receiver_name;

				// With no sender id, the stored name stands in for the sender. For example, stored
				// "Ops" with receiver "Bob" yields "Ops <--> Bob".
				if (sender_id == 0) sender_name = session_name_private;
				
				if (sender_name == string.Empty) return receiver_name;

				if (receiver_id == 0) return sender_name;

				// Sender "Ann" and receiver "Bob" give "Ann <--> Bob". The getter does not store
				// this result.
				return sender_name + " <--> " + receiver_name;
			}
			set
			{
				session_name_private = value;
			}
		}
		public ulong time_end { get; set; } // in ms
        public string user_name { get; set; }

		public bool is_encrypted { get; set; }

		/// <summary>
		/// sender_id is not copied and stays 0, so a one-to-one name built from this uses the
		/// stored name as its sender part.
		/// </summary>
		public BasicSessionInfo(Session s)
        {
            this.session_id = s.session_id;
            this.receiver_id = s.receiver_id;
            this.session_name = s.session_name;
            this.time_start = s.time_start;
            this.time_end = s.time_end;
            this.session_type = s.session_type;
            this.session_name_private = s.session_name;
		}

        public BasicSessionInfo() { }
    }

	public class UserSessionInfo : Info 
	{
		public ulong session_id { get; set; }
		public ulong receiver_id { get; set; }
		public SESSION_TYPE session_type { get; set; }
		public SESSION_PRIORITY session_priority { get; set; }
		public ulong time_start { get; set; }
		public ulong time_end { get; set; }
		public ulong duration { get; set; }
		private string session_name_private;
        public string session_name 
		{ 
			get 
			{
				// For one-to-one sessions, stored "Alpha" with user_name "Bob" reads as "Alpha
				// -->Bob", with no space after the arrow.
				if (session_type == SESSION_TYPE.ONE_TO_ONE)
				{
					return session_name_private + " -->" + user_name;
				}
				return session_name_private;
			}
			set
			{
				session_name_private = value;
			}
		}

        public string user_name { get; set; }
    }
}
