/*
 * JSON shapes of server responses. Property names follow the JSON keys used by Newtonsoft.
 * ResponsePacket carries the common status, chunk and sequence header, plus helpers that test
 * status and chunk position.
 */
using System.Collections.Generic;

namespace Common.Models
{
	public class ResponsePacket
	{
		public APICommands command { get; set; }
		public status status { get; set; }
		public int total_chunk { get; set; }
		public int current_chunk { get; set; }
		public ulong admin_id { get; set; }
		/// <summary>
		/// A ushort, so it matches the handler's pending sequence only up to 65535.
		/// </summary>
		public ushort sequence_id { get; set; }

		public bool RequestFailed()
		{
			return status == status.failed ? true : false;
		}
		
		public bool RequestError()
		{
			return status == status.error ? true : false;
		}

		public bool RefreshToken()
		{
			return status == status.refreshToken ? true : false;
		}

		/// <summary>
		/// True once the chunk index reaches the total. With total_chunk 0 it is true for any
		/// non-negative chunk.
		/// </summary>
		public bool IsComplete()
		{
			return (current_chunk >= total_chunk) ? true : false;
		}
		
		/// <summary>
		/// True only for the second or later chunk of a multi-chunk response. With a total of 3,
		/// chunk 1 gives false and chunk 2 gives true.
		/// </summary>
		public bool AddData()
		{
			return (total_chunk > 1 && current_chunk > 1) ? true : false;
		}

		/// <summary>
		/// Exact equality, unlike IsComplete. Chunk 4 of 3 is complete but is not the last chunk.
		/// </summary>
		public bool LastChunk()
		{
			return (total_chunk == current_chunk) ? true : false;
		}
	}

	public class AuthenticationResponsePacket : ResponsePacket
	{
		public string token { get; set; }
		public string server_version { get; set; }
		public string iprs_version { get; set; }
		/// <summary>
		/// Paired with download_url, which carries the location to fetch when should_upgrade is
		/// set.
		/// </summary>
		public bool should_upgrade { get; set; }
		public string download_url { get; set; }
		public string archiver_ip { get; set; }
		public string archiver_secondary_ip { get; set; }
		public int archiver_port { get; set; }
		public string GetToken()
		{
			return token;
		}
	}

	public class ServerPromptResponsePacket : ResponsePacket
	{
		public PROMPT prompt { get; set; }
	}

	public class BurstsResponsePacket : ResponsePacket
	{
		public List<Burst> bursts { get; set; }
		public ulong time_end { get; set; }
		public ulong next_start_time { get; set; }
	}

	public class BurstsStreamResponsePacket : ResponsePacket
	{
		public List<Burst> bursts { get; set; }
		public ulong duration { get; set; }
	}

	public class AllSessionsResponsePacket : ResponsePacket
	{
		public List<User> talkers { get; set; }
		public List<BasicSessionInfo> sessions { get; set; }
	}

	public class EndTimeResponsePacket : ResponsePacket
	{
		public ulong time_end { get; set; }
	}

	public class UserSessionsResponsePacket : ResponsePacket
	{
		public ulong user_id { get; set; }
		public List<BasicSessionInfo> sessions { get; set; }
	}

    public class User
    {
		public ulong user_id { get; set; }
        public string user_name { get; set; }
    }

    public class Group
    {
        public ulong session_id { get; set; }
        public string session_name { get; set; }
    }
}
