using System.Linq;
using Common;
using Common.Interfaces;
using Common.Models;
using Prism.Events;
using Xunit;
using static PlayerClient.Tests.ProgramFixture;

namespace PlayerClient.Tests
{
    /// <summary>
    /// The sessions tab's requests through RequestService and their replies through ResponseService,
    /// as SessionsByDateViewModel receives them (the view model itself holds WPF types).
    /// </summary>
    public class SessionsTests
    {
        private readonly ProgramFixture fx;
        private readonly IRequestService requests;
        private readonly string token;

        public SessionsTests(ProgramFixture fixture)
        {
            fx = fixture;
            requests = fx.Get<IRequestService>();
            token = fx.Storage.GetToken();
        }

        /// <summary>
        /// Casts the first reply carrying the command to T and fails the test if none comes within
        /// Next's default 10 s; a reply of another packet type throws InvalidCastException.
        /// </summary>
        private T Reply<T>(APICommands command, System.Action request) where T : ResponsePacket
        {
            return (T)fx.Next<ResponseReceived, ResponsePacket>(p => p.command == command, request);
        }

        [Fact]
        public void SearchByDatesGetsTheSessionsOfTheWindow()
        {
            var reply = Reply<AllSessionsResponsePacket>(APICommands.GET_SESSIONS_BY_DATES,
                () => requests.GetSessionsByDates(token, Day + 8 * Hour, Day + 10 * Hour));

            Assert.Equal(status.success, reply.status);
            // The ids are sorted before comparing, so the order in which the server lists the
            // sessions does not matter.
            Assert.Equal(new ulong[] { 1001, 1002, 1003 }, reply.sessions.Select(s => s.session_id).OrderBy(id => id));
            Assert.Equal(SESSION_TYPE.RADIO, reply.sessions.Single(s => s.session_id == 1002).session_type);
        }

        [Fact]
        public void SearchByUserGetsThatUsersSessions()
        {
            var reply = Reply<UserSessionsResponsePacket>(APICommands.GET_SESSIONS_BY_USER,
                () => requests.GetSessionsByUser(token, 5, Day, Day + 20 * Hour));

            Assert.Equal(5UL, reply.user_id);
            Assert.Equal(new ulong[] { 1002, 1004, 1006 }, reply.sessions.Select(s => s.session_id).OrderBy(id => id));
        }

        [Fact]
        public void UsersListIsSavedAsTheHandlerSavesIt()
        {
            var reply = Reply<AllSessionsResponsePacket>(APICommands.GET_ALL_SESSIONS, () => requests.GetAllUsers(token));
            // Storage keeps the users list as the reply handler saves it, which the two asserts
            // below read back.
            fx.Storage.SaveUsers(reply.talkers, reply.AddData());

            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "erin" }, fx.Storage.GetUsers().Select(u => u.user_name));
            Assert.Equal("carol", fx.Storage.GetUserNameFromID(3));
        }

        [Fact]
        public void BurstsOfOneSessionComeWithItsWindow()
        {
            ulong end = Day + 9 * Hour;
            var reply = Reply<BurstsResponsePacket>(APICommands.GET_ALL_BURSTS_SESSION,
                () => requests.GetBurstsFromOneSessionRecord(token, 1001, SESSION_TYPE.CONFERENCE, Day + 8 * Hour, end, 501));

            Assert.Equal(6, reply.bursts.Count);
            Assert.Equal("alice", reply.bursts[0].talker_name);
            Assert.Equal(end, reply.time_end);
            // next_start_time is where the last burst of the reply ended; LoadSession hands it to
            // Session.Initialize.
            Assert.Equal(reply.bursts.Last().time_end, reply.next_start_time);
        }

        [Fact]
        public void ReplyToAnotherThanThePendingRequestIsDropped()
        {
            var seen = fx.Collect<ResponseReceived, ResponsePacket>(p => p.command == APICommands.GET_SESSIONS_BY_DATES);
            // The pending sequence number becomes 7 and the hand-built request goes out as 8, so
            // ResponseService is expected to drop its reply and publish nothing within 2 s.
            fx.Events.GetEvent<PendingRequest>().Publish(7);
            var packet = new SessionsByDatesRequestPacket();
            packet.SetToken(token);
            packet.SetSpan(Day + 8 * Hour, Day + 10 * Hour);
            packet.SetSequenceNum(8);
            fx.Get<IUDPService>().Send(packet);

            Assert.False(seen.TryTake(out _, 2000));
        }

        [Fact]
        public void SearchWhileAudioPlaysKeepsItsReply()
        {
            var player = fx.Get<IPlayerService>();
            player.SetSession(fx.LoadSession(1007, Day + 11 * Hour, Day + 12 * Hour));
            // The HideViews subscription stays on the shared aggregator after this test; clearing
            // playing in finally keeps it from stopping the player in later tests.
            bool playing = true;
            // PlayerViewModel stops the player on HideViews; the stop request publishes PendingRequest(0).
            fx.Events.GetEvent<HideViews>().Subscribe(() => { if (playing) player.Stop(); });
            // Waits for the first audio packet so that the search below is sent while the 50 s
            // from 11:50 are still streaming.
            fx.Next<AudioReceived, AudioPacket>(p => true, () => player.Play(Day + 11 * Hour + 50 * 60000, Day + 11 * Hour + 50 * 60000 + 50000));
            try
            {
                var reply = Reply<AllSessionsResponsePacket>(APICommands.GET_SESSIONS_BY_DATES,
                    () => requests.GetSessionsByDates(token, Day + 8 * Hour, Day + 10 * Hour));
                // The same 08:00–10:00 window as the first test, so the same three sessions.
                Assert.Equal(3, reply.sessions.Count);
            }
            finally
            {
                playing = false;
                player.Stop();
            }
        }

        [Fact]
        public void ChunkedSessionsAddUpInStorage()
        {
            var chunks = fx.Collect<ResponseReceived, ResponsePacket>(p => p.command == APICommands.GET_SESSIONS_BY_DATES);
            // The 120 two-second sessions the fixture adds one minute apart from Day + 24 h fall
            // in this window, more than one datagram holds; each chunk is saved until LastChunk.
            requests.GetSessionsByDates(token, Day + 24 * Hour, Day + 27 * Hour);
            AllSessionsResponsePacket chunk;
            do
            {
                Assert.True(chunks.TryTake(out ResponsePacket packet, 10000));
                chunk = (AllSessionsResponsePacket)packet;
                fx.Storage.SaveAllSessions(chunk.sessions, chunk.AddData());
            } while (!chunk.LastChunk());

            Assert.True(chunk.total_chunk > 1);
            // Distinct ids are counted, so a session saved in more than one chunk counts once.
            Assert.Equal(120, fx.Storage.GetAllSessions().Select(s => s.session_id).Distinct().Count());
        }

        [Fact]
        public void FailureStatusTakesTheErrorBranch()
        {
            var reply = Reply<AllSessionsResponsePacket>(APICommands.GET_SESSIONS_BY_DATES,
                () => requests.GetSessionsByDates(token, Day - 24 * Hour, Day - 23 * Hour));
            bool shown = false, failed = false;

            Assert.Equal(status.failed, reply.status);
            // HandleErrors returns true for a failed status and runs the callback it is given.
            Assert.True(new ResponsePacketHandler().HandleErrors(reply.status, () => shown = true));
            Assert.True(shown);
            // A failed request takes its own callback when one is given, and completes the request.
            fx.Next<CompletedRequest>(() => new ResponsePacketHandler().HandleErrors(reply.status, () => shown = false, () => failed = true));
            // shown is still true, so with a failure callback given the first callback did not
            // run; failed shows that the failure callback did.
            Assert.True(shown && failed);
        }
    }
}
