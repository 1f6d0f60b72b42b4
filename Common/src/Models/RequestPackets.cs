/*
 * Builds JSON command requests field by field through a RequestBuilder. Each packet type declares
 * in SetFieldsCount how many fields it needs beyond the three common ones: command, token and
 * sequence number. GetRequest returns text only when the builder's field count equals that total,
 * and throws otherwise. Callers construct a packet, which adds the command, then set its token,
 * data fields and sequence number, then call GetRequest. SpanList builds the time_start/time_end
 * objects sent as burst spans.
 */
using Common.Interfaces;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common.Models
{
	public abstract class RequestPacket
	{
		protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		protected RequestBuilder request;

		// Every extended class will have different amount of fields
		public abstract void SetFieldsCount();

		protected string m_token { get; set; }
		protected APICommands m_command { get; set; }
		protected int m_seqId { get; set; }
		protected int m_fields_count { get; set; }

		/// <summary>
		/// SetFieldsCount is a virtual call from the base constructor and runs before any subclass
		/// constructor body, so overrides may only adjust m_fields_count.
		/// </summary>
		public RequestPacket(APICommands command)
		{
			log4net.Config.XmlConfigurator.Configure();

			SetFieldsCount();
			// For AuthenticationRequestPacket this gives 2 + 3 = 5, so FieldsCount must reach
			// exactly 5 before GetRequest succeeds.
			m_fields_count += 3; //Command + Token + Seq Num
			m_seqId = -1;
			request = new RequestBuilder();
			m_command = command;
			// The command is the first field added and counts toward the three common fields.
			AddField(FIELDS.COMMAND, command);
		}

		public string Print() { return request.Print(); }

		/// <summary>
		/// Adds two fields, the token and the session id, and both count toward the expected total.
		/// </summary>
		public void Initialize(string token, ulong session_id)
		{
			SetToken(token);
			SetSessionID(session_id);
		}

		/// <summary>
		/// Adds the start and end time fields. The log shows them as UTC clock times because the
		/// epoch base is not converted to local time.
		/// </summary>
		public void SetSpan(ulong s_time, ulong e_time)
		{
			
			SetStartTime(s_time);
			SetEndTime(e_time);
			TimeSpan s = TimeSpan.FromMilliseconds(s_time);
			var sdt = new DateTime(1970, 1, 1) + s;
			logger.Info("Request start time: " + sdt);

			TimeSpan e = TimeSpan.FromMilliseconds(e_time);
			var edt = new DateTime(1970, 1, 1) + e;
			logger.Info("Request end time: " + edt);
		}

		public void SetToken(string t)
		{
			m_token = t;
			AddField(FIELDS.TOKEN, t);
		}

		public void SetSessionID(ulong s_id) { AddField(FIELDS.SESSION_ID, s_id); }

		public void SetSessionType(SESSION_TYPE type) { AddField(FIELDS.TYPE, type); }

		public void SetRecipientID(ulong r_id) { AddField(FIELDS.RECIPIENT_ID, r_id); }

		public void SetStartTime(ulong s_time) { AddField(FIELDS.TIME_START, s_time); }

		public void SetEndTime(ulong e_time) { AddField(FIELDS.TIME_END, e_time); }

		/// <summary>
		/// Keeps m_token in step with the token value held by the builder.
		/// </summary>
		public void UpdateToken(string token) 
		{
			m_token = token;
			UpdateField(FIELDS.TOKEN, token); 
		}

		public int FieldsCount() { return request.FieldsCount(); }

		/// <summary>
		/// Each value is wrapped in a ValuePair named by the builder's name for the field, with T
		/// as its declared type.
		/// </summary>
		public void AddField<T>(FIELDS field, T value)
		{
			request.AddField(new ValuePair<T>() { Name = request.GetFieldName(field), Value = value });
		}

		public void UpdateField<T>(FIELDS field, T value)
		{
			request.UpdateField<T>(new ValuePair<T>() { Name = request.GetFieldName(field), Value = value });
		}

		/// <summary>
		/// A field count that does not match is logged and raised as InvalidOperationException, so
		/// a request is never built from an incomplete packet.
		/// </summary>
		public string GetRequest()
		{
			if (ValidatePacket())
				return request.GetRequest();
			else logger.Error("Packet does not contain all necessary fields.");

			throw new InvalidOperationException("Packet does not contain all necessary fields.");
		}

		/// <summary>
		/// Only the first call takes effect, because m_seqId starts at -1. SetSequenceNum(7)
		/// followed by SetSequenceNum(8) keeps 7 and adds the field once. A negative seq leaves the
		/// slot open for another call.
		/// </summary>
		public void SetSequenceNum(int seq)
		{
			if (m_seqId < 0)
			{
				m_seqId = seq;
				AddField(FIELDS.SEQUENCE, seq);
			}
		}

		public int GetSequenceNum() { return m_seqId; }

		/// <summary>
		/// Requires exact equality, so both missing fields and extra fields fail validation.
		/// </summary>
		public bool ValidatePacket()
		{
			if (FieldsCount() == m_fields_count) return true;
			else return false;
		}
	}

	/****************************************/
	/*************** PACKET DEFINITIONS **********/
	/***************************************/

	public class AuthenticationRequestPacket : RequestPacket
	{
		private string password { get; set; }
		private string username { get; set; }

		public AuthenticationRequestPacket() : base(APICommands.AUTHORIZE) { }

		public void SetPassword(string p)
		{
			password = p;
			AddField(FIELDS.PASSWORD, p);
		}

		public void SetUsername(string u)
		{
			username = u;
			AddField(FIELDS.USERNAME, u);
		}

		public void SetVersion(string v)
		{
			AddField(FIELDS.VERSION, v);
		}

		public override void SetFieldsCount() { m_fields_count += 2; }
	}

	public class SessionsRequestPacket : RequestPacket
	{
		public SessionsRequestPacket() : base(APICommands.GET_ALL_SESSIONS) { }

		public override void SetFieldsCount()
		{
			// Expects only the three common fields: command, token and sequence.
			m_fields_count += 0;
		}
	}

	public class StreamRequestPacket : RequestPacket
	{
		private ulong m_startTime { get; set; }
		private ulong m_endTime { get; set; }
		private ulong m_sessionID { get; set; }
		private ulong m_recipientID { get; set; }
		private SESSION_TYPE m_session_type { get; set; }

		public StreamRequestPacket() : base(APICommands.STREAM) { }

		public override void SetFieldsCount()
		{
			// 5 + 3 = 8 fields in total.
			m_fields_count += 5;	// stream json variables
		}
	}

	public class DownloadBurstRequestPacket : RequestPacket
	{
		private ulong m_startTime { get; set; }
		private ulong m_endTime { get; set; }
		private ulong m_sessionID { get; set; }
		private ulong m_recipientID { get; set; }
		private SESSION_TYPE m_session_type { get; set; }

		public DownloadBurstRequestPacket() : base(APICommands.DOWNLOAD_BURST) { }

		public override void SetFieldsCount()
		{
			m_fields_count += 5;    // stream json variables
		}
	}

	public class BurstsStreamRequestPacket : RequestPacket
	{
		public BurstsStreamRequestPacket() : base(APICommands.BURSTS_STREAM) { }

		public override void SetFieldsCount()
		{
			// The whole span list from AddBurstsTimes counts as a single field.
			m_fields_count += 6;
		}

		public void AddBurstsTimes(SpanList spans)
		{
			AddField(FIELDS.SPANS, spans.GetSpans());
		}
	}

	public class SessionsByUserRequestPacket : RequestPacket
	{
		public SessionsByUserRequestPacket() : base(APICommands.GET_SESSIONS_BY_USER) { }

		public void SetUserID(ulong id)
		{
			AddField(FIELDS.USER_ID, id);
		}

		public override void SetFieldsCount()
		{
			// 3 + 3 = 6 fields in total, the user id among them.
			m_fields_count += 3;
		}
	}

	public class SessionsByDatesRequestPacket : RequestPacket
	{
		public SessionsByDatesRequestPacket() : base(APICommands.GET_SESSIONS_BY_DATES) { }
		public override void SetFieldsCount()
		{
			m_fields_count += 2;
		}
	}

	public class BurstsBySessionRecordRequestPacket : RequestPacket
	{
		public BurstsBySessionRecordRequestPacket() : base(APICommands.GET_ALL_BURSTS_SESSION) { }

		public override void SetFieldsCount()
		{
			// Together with the common three, this packet needs 7 fields.
			m_fields_count += 4;	// session_id, type, begin, end
		}
	}

	public class BurstsByUserRequestPacket : RequestPacket
	{
		public BurstsByUserRequestPacket() : base(APICommands.GET_BURSTS_BY_USER) { }

		public void SetUserID(ulong id) { AddField(FIELDS.USER_ID, id); }
		
		public override void SetFieldsCount()
		{
			m_fields_count += 6;
		}
	}

	/// <summary>
	/// Collects time spans as JSON objects. GetSpans returns the same list instance, not a copy.
	/// </summary>
	public class SpanList
	{
		private List<JObject> spans { get; set; }

		public SpanList()
		{
			spans = new List<JObject>();
		}

		public void AddSpan(ulong s, ulong e)
		{
			spans.Add(Span.BuildSpan(s, e));
		}

		public List<JObject> GetSpans() { return spans; }

		internal class Span
		{
			public static JObject BuildSpan(ulong s, ulong e)
			{
				JObject temp_span = new JObject();
				temp_span.Add("time_start", s);
				temp_span.Add("time_end", e);
				return temp_span;
			}
		}
	}
}
