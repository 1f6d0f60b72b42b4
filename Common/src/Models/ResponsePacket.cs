/*
 * Turns raw server bytes into typed response packets. GetPacket deserializes once as the base
 * ResponsePacket to read the command, then again as the subclass for that command. Session-listing
 * responses are dropped unless their sequence_id matches the latest sequence announced through the
 * PendingRequest event. Conversion failures are logged and published as DataPacketError.
 * HandleErrors routes error and failed statuses to callbacks, and CombineChunks merges a later
 * chunk into current_packet.
 */
using Common.Converters;
using Common.Interfaces;
using Common.Models;
using log4net;
using Newtonsoft.Json.Linq;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Common.Models
{
	public class ResponsePacketHandler
	{
		/// <summary>
		/// This initializer runs before the constructor body, which uses the locator to resolve the
		/// error handler and the event aggregator.
		/// </summary>
		private BasicServiceLocator service_locator = new BasicServiceLocator();
		private IErrorHandlerService errorHandler;
		protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected IEventAggregator EventService { get; set; }
		
		private ResponsePacket current_packet;
		/// <summary>
		/// Starts at 0, so before any PendingRequest a listing response with sequence_id 0 is
		/// accepted.
		/// </summary>
		private int current_sequence;
		public ResponsePacketHandler()
		{
			log4net.Config.XmlConfigurator.Configure();

			this.errorHandler = service_locator.GetService<IErrorHandlerService>();
			this.EventService = service_locator.GetService<IEventAggregator>();
			// Keeps only the latest pending sequence. It is an int compared with a ushort
			// sequence_id, so values above 65535 never match.
			this.EventService.GetEvent<PendingRequest>().Subscribe(sequence =>
			{
				current_sequence = sequence;
			});
		}

		/*
		 * Downcast the byte array into the generic ResponsePacket object.
		 * the command field tells us which request_type we received.
		 * We decide which type of object to create from that field.
		 */
		private ResponsePacket GetPacket(byte[] bytes)
		{
			logger.Info("Packet received from server size = " + bytes.Length);
			try
			{
				var response_base = new ResponseConverter<ResponsePacket>().Convert(bytes);

				// An empty or literal "null" JSON body deserializes to null and is dropped.
				if (response_base == null) return null;

				switch (response_base.command)
				{
					case APICommands.AUTHORIZE:
						return new ResponseConverter<AuthenticationResponsePacket>().Convert(bytes);
					case APICommands.GET_ALL_SESSIONS:
						// A listing that answers an earlier, superseded request is discarded by
						// returning null.
						if (response_base.sequence_id != current_sequence) return null;
						return new ResponseConverter<AllSessionsResponsePacket>().Convert(bytes);
					case APICommands.GET_SESSIONS_BY_USER:
						if (response_base.sequence_id != current_sequence) return null;
						return new ResponseConverter<UserSessionsResponsePacket>().Convert(bytes);
					case APICommands.GET_BURSTS_BY_USER:
						return new ResponseConverter<BurstsResponsePacket>().Convert(bytes);
					case APICommands.GET_SESSIONS_BY_DATES:
						if (response_base.sequence_id != current_sequence) return null;
						return new ResponseConverter<AllSessionsResponsePacket>().Convert(bytes);
					case APICommands.BURSTS_STREAM:
						return new ResponseConverter<BurstsStreamResponsePacket>().Convert(bytes);
					case APICommands.GET_ALL_BURSTS_SESSION:
						return new ResponseConverter<BurstsResponsePacket>().Convert(bytes);
					case APICommands.SERVER_PROMPT:
						return new ResponseConverter<ServerPromptResponsePacket>().Convert(bytes);
					case APICommands.STREAM:
						return new ResponseConverter<BurstsStreamResponsePacket>().Convert(bytes);
					case APICommands.DOWNLOAD_BURST:
						// DOWNLOAD_BURST responses carry only the common header fields.
						return new ResponseConverter<ResponsePacket>().Convert(bytes);
					default:
						logger.Error("Unrecognized Command: " + response_base.command); return null;
				}
			}
			catch (Exception e)
			{
				// Malformed JSON lands here; the handler logs it, notifies subscribers and then
				// returns null.
				logger.Error("Packet conversion failed: " + e);
				EventService.GetEvent<DataPacketError>().Publish();
			}
			return null;
		}

		/// <summary>
		/// Copies the chunk index and, for session listings, appends the new chunk's lists onto
		/// current_packet. An authentication response replaces current_packet outright. Other types
		/// get only the chunk index updated.
		/// </summary>
		public void CombineChunks(ResponsePacket response)
		{
			current_packet.current_chunk = response.current_chunk;
			if (current_packet.GetType() == typeof(AllSessionsResponsePacket))
			{
				var current = (AllSessionsResponsePacket) current_packet;
				current.talkers.AddRange(((AllSessionsResponsePacket) response).talkers);
				// If the accumulated packet has no sessions list, the incoming sessions are not
				// kept.
				current.sessions?.AddRange(((AllSessionsResponsePacket) response).sessions);
			}
			else if (current_packet.GetType() == typeof(UserSessionsResponsePacket))
			{
				var current = (UserSessionsResponsePacket) current_packet;
				current.sessions.AddRange(((UserSessionsResponsePacket) response).sessions);
			}
			else if (current_packet.GetType() == typeof(AuthenticationResponsePacket))
			{
				current_packet = response;
			}
		}

		public bool HasMoreChunks(ushort sequence_id)
		{
			return false;
		}

		/// <summary>
		/// Returns true when the status was error or failed. CompletedRequest is published first. A
		/// failed status with request_failed calls that callback; otherwise server_error runs if
		/// given, else the error handler's NoDataError. For example, failed with only server_error
		/// runs server_error.
		/// </summary>
		public bool HandleErrors(status packet_status, Action server_error = null, Action request_failed = null)
		{
			switch (packet_status)
			{
				case status.error:
				case status.failed:
					EventService.GetEvent<CompletedRequest>().Publish();
					if (packet_status == status.failed && request_failed != null)
						request_failed();
					else if (server_error == null)
						errorHandler.NoDataError();
					else
						server_error();
					return true;
				default:
					logger.Info("No packet errors detected"); return false;
			}
		}
		
		/// <summary>
		/// Returns false for anything GetPacket rejects: stale sequence, unknown command or
		/// conversion failure.
		/// </summary>
		public bool TryConvert(byte[] bytes, out ResponsePacket response_to_return)
		{
			var response = GetPacket(bytes);

			if (response == null)
			{
				response_to_return = null;
				return false;
			}
			else
			{
				response_to_return = response;
				return true;
			}
		}

	}

	public class ArchiverAuthenticationPacket
	{
		public string message { get; set; }
	}
}
