/*
 * Builds typed request packets for users, sessions and bursts, and sends each one over UDP through
 * a single shared send path. Before each send, that path publishes HideViews and PendingRequest,
 * stamps the packet from a shared sequence counter and remembers it as the last packet. When
 * TokenRefreshComplete delivers a new token, the last packet is re-sent with that token.
 */
using System.Composition;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Services;
using Prism.Events;
using log4net;
using System.Reflection;
using log4net.Config;

namespace ParameterSelection.Services
{
    [Export(typeof(IRequestService))]
    [Shared]
    public class RequestService : BaseService, IRequestService
    {
        private IUDPService udp;
        private IResponseService responseService;
        private IErrorHandlerService errorHandler;
        private ResponsePacketHandler packetHandler;
        private static readonly ILog logger =
                        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only the newest packet is kept, because each request replaces it, so a token refresh
        /// re-sends just the most recent request.
        /// </summary>
        private RequestPacket lastPacket;

        /// <summary>
        /// Every request method shares this counter, which starts at 1. The first packet gets 1 and
        /// the next gets 2. A retried packet is stamped with a fresh number instead of keeping its
        /// old one.
        /// </summary>
        private int sequence_id = 1;

        [ImportingConstructor]
        public RequestService() : base()
        {
            udp = service_locator.GetService<IUDPService>();
            errorHandler = service_locator.GetService<IErrorHandlerService>();
            eventService = service_locator.GetService<IEventAggregator>();
            responseService = service_locator.GetService<IResponseService>();
            packetHandler = new ResponsePacketHandler();

            // The subscription lasts for the life of the service, so every TokenRefreshComplete
            // re-sends lastPacket.
            this.eventService.GetEvent<TokenRefreshComplete>().Subscribe(Retry);
            // Loads the log4net settings from the application configuration so the static logger
            // can write the Request and Warn lines.
            XmlConfigurator.Configure();
        }

        private void ExecuteRequest(RequestPacket packet)
        {
            // HideViews stops a playing stream, whose stop request publishes PendingRequest(0), so it
            // goes first. The published number is the one stamped on this packet below, because the
            // increment happens after.
            this.eventService.GetEvent<HideViews>().Publish();
            this.eventService.GetEvent<PendingRequest>().Publish(sequence_id);
            logger.Info("Request: " + packet.Print());
            packet.SetSequenceNum(sequence_id++);
            this.lastPacket = packet;
            udp.Send(packet);
        }

        private void Retry(string new_token)
        {
            // lastPacket is null until a request has been sent, so a refresh must follow a
            // request. The new token is written into the same packet object.
            this.lastPacket.UpdateToken(new_token);
            ExecuteRequest(this.lastPacket);
        }

        private void Resend(RequestPacket p)
        {
            logger.Warn("Resending packet that failed to be converted...");
            ExecuteRequest(p);
        }

        public void GetAllUsers(string token)
        {
            SessionsRequestPacket p = new SessionsRequestPacket();
            p.SetToken(token);
            ExecuteRequest(p);
        }

        public void GetSessionsByUser(string token, ulong user_id)
        {
            SessionsByUserRequestPacket p = new SessionsByUserRequestPacket();
            p.SetToken(token);
            p.SetUserID(user_id);
            ExecuteRequest(p);
        }

        public void GetBurstsByUser(string token, ulong session_id, SESSION_TYPE type, ulong recipient_id, ulong s_time, ulong e_time, ulong user_id)
        {
            BurstsByUserRequestPacket p = new BurstsByUserRequestPacket();
            p.Initialize(token, session_id);
            p.SetSessionType(type);
            // Only a private group uses the given recipient. Any other type uses the session id,
            // so session 42 with recipient 7 sends recipient 42 unless the type is PRIVATE_GROUP.
            if (type == SESSION_TYPE.PRIVATE_GROUP)
                p.SetRecipientID(recipient_id);
            else
                p.SetRecipientID(session_id);
            p.SetSpan(s_time, e_time);
            p.SetUserID(user_id);
            ExecuteRequest(p);
        }

        public void GetSessionsByDates(string token, ulong s_time, ulong e_time)
        {
            SessionsByDatesRequestPacket p = new SessionsByDatesRequestPacket();
            p.SetToken(token);
            p.SetSpan(s_time, e_time);
            ExecuteRequest(p);
        }

        public void GetSessionsByUser(string token, ulong user_id, ulong s_time, ulong e_time)
        {
            SessionsByUserRequestPacket p = new SessionsByUserRequestPacket();
            p.SetToken(token);
            p.SetUserID(user_id);
            p.SetSpan(s_time, e_time);
            ExecuteRequest(p);
        }

        public void GetBurstsFromOneSessionRecord(string token, ulong session_id, SESSION_TYPE type, ulong s_time, ulong e_time, ulong recipient_id)
        {
            BurstsBySessionRecordRequestPacket p = new BurstsBySessionRecordRequestPacket();
            p.Initialize(token, session_id);
            p.SetSessionType(type);
            p.SetSpan(s_time, e_time);
            ExecuteRequest(p);
        }

    }
}
