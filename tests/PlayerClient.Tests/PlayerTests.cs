using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Common.Interfaces;
using Common.Models;
using NAudio.Wave;
using RecordingServer;
using Xunit;
using static PlayerClient.Tests.ProgramFixture;

namespace PlayerClient.Tests
{
    /// <summary>
    /// PlayerService, StreamerService, ResponseService and FileService with the server, PacketHandler
    /// and sound device stand-ins, as PlayerViewModel drives them (the view model holds WPF types).
    /// </summary>
    public class PlayerTests : IDisposable
    {
        private readonly ProgramFixture fx;
        private readonly IPlayerService player;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid());

        public PlayerTests(ProgramFixture fixture)
        {
            fx = fixture;
            player = fx.Get<IPlayerService>();
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            player.Stop();
            Directory.Delete(folder, true);
        }

        private Session Load(ulong sessionId, ulong userId = 0)
        {
            var session = fx.LoadSession(sessionId, Day, Day + 23 * Hour, userId);
            player.SetSession(session);
            return session;
        }

        /// <summary>Runs play and adds up the session's audio until the expected bytes came, or none for 10 s.</summary>
        private int Receive(Session session, int expected, Action play)
        {
            var arrived = fx.Collect<AudioReceived, AudioPacket>(p => p.sessionID == session.session_id);
            int received = 0;
            play();
            while (received < expected && arrived.TryTake(out AudioPacket p, 10000))
                received += p.audio.Length;
            return received;
        }

        /// <summary>The server's request log, a line at a time.</summary>
        private class LineLog : TextWriter
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override Encoding Encoding => Encoding.UTF8;
            public override void WriteLine(string value) => Lines.Add(value);
        }

        private static int Bytes(Burst burst) => (int)burst.duration * 16;

        private static int WavAudioLength(string path)
        {
            using (var reader = new WaveFileReader(path))
                return (int)reader.Length;
        }

        [Fact]
        public void PlayingASessionStartsTheDevice()
        {
            var session = Load(1006);

            // The stream request's success reply ends the player's loading state (9 s of audio: no next batch is asked).
            var reply = fx.Next<ResponseReceived, ResponsePacket>(p => p.command == APICommands.STREAM,
                () => fx.Next<StartPlaying>(() => player.Play(session.bursts[0].time_start, session.bursts.Last().time_end)));

            Assert.Equal(status.success, reply.status);
            Assert.False(player.Failed());
        }

        [Fact]
        public void SequenceJumpMarksTheNextBurst()
        {
            var session = Load(1001);

            var mark = fx.Next<MarkBurst, (ulong, byte[])>(m => true, () => player.Play(session.bursts[0].time_start, session.bursts.Last().time_end));

            // The first burst's audio and the first packet of the next one.
            Assert.Equal(session.bursts[0].duration + Server.PacketMs, mark.Item1);
        }

        [Fact]
        public void HundredPacketsLaterTheNextBatchIsAsked()
        {
            var session = Load(1007);
            ulong start = session.bursts[0].time_start;
            var log = new LineLog();
            fx.Server.Log = log;
            try
            {
                player.Play(start, session.bursts.Last().time_end);

                // The whole span streams from the first request; the player still asks for the next batch, from start + 30 s.
                string line;
                do Assert.True(log.Lines.TryTake(out line, 10000), "the next batch was not asked");
                while (!line.Contains("\"command\":106") || !line.Contains("\"time_start\":" + (start + 30000)));
            }
            finally
            {
                fx.Server.Log = null;
            }
        }

        [Fact]
        public void PlayingOneUsersBurstsGetsAllTheirAudio()
        {
            // User 4 speaks 40 s in session 1008, in two bursts.
            var session = Load(1008, 4);
            int expected = session.bursts.Sum(Bytes);

            Assert.Equal(40000 * 16, expected);
            Assert.Equal(expected, Receive(session, expected, () => player.PlayBursts(session.bursts[0].time_start, session.bursts.Last().time_end)));
        }

        [Fact]
        public void EncryptedSessionPlaysWithTheArchiversKey()
        {
            var session = Load(1002);
            Burst burst = session.bursts[0];
            // PlayerViewModel.SetSession asks the archiver for the session's key.
            Assert.True(fx.Get<IArchiverService>().GetEncryptionKey(burst.time_start));

            AudioPacket packet = null;
            // ResponseService tells the player that audio came encrypted.
            fx.Next<EncryptedAudio>(() =>
                packet = fx.Next<AudioReceived, AudioPacket>(p => p.sessionID == 1002, () => player.Play(burst.time_start, burst.time_end)));

            Assert.True(packet.is_encrypted);
            Assert.Equal(AudioMaker.Tone(burst.sender_id, packet.time, packet.time + Server.PacketMs), packet.audio);
        }

        [Fact]
        public void SavedChannelAudioBecomesAWavOfItsLength()
        {
            // Its bursts and pauses span over 30 s: all the bursts' audio plays.
            var session = Load(1001);
            int expected = session.bursts.Sum(Bytes);
            fx.Events.GetEvent<SaveAudio>().Publish(true);
            try
            {
                Receive(session, expected, () => player.Play(session.bursts[0].time_start, session.bursts.Last().time_end));

                byte[] audio = player.GetChannelAudio();
                string wav = Path.Combine(folder, "channel.wav");
                fx.Get<IFileService>().CreateWavFile(wav, audio);

                Assert.Equal(expected, audio.Length);
                Assert.Equal(expected, WavAudioLength(wav));
            }
            finally
            {
                fx.Events.GetEvent<SaveAudio>().Publish(false);
            }
        }

        [Fact]
        public void DownloadedBurstBecomesAWavOfItsLength()
        {
            var session = Load(1006);
            Burst burst = session.bursts[0];
            var files = fx.Get<IFileService>();
            string bin = Path.Combine(folder, "burst.bin"), wav = Path.Combine(folder, "burst.wav");
            var arrived = fx.Collect<DownloadAudioReceived, AudioPacket>(p => true);

            player.DownloadBurstRequest(burst.time_start, burst.time_end);
            // As DownloadService: append each packet until one repeats the previous sequence id.
            ulong previous = 0;
            while (true)
            {
                Assert.True(arrived.TryTake(out AudioPacket packet, 10000), "download ended without the repeated packet");
                if (packet.sequenceID == previous)
                    break;
                files.WriteBinary(bin, packet.audio);
                previous = packet.sequenceID;
            }

            Assert.True(files.BinToWavFile(bin, wav));
            Assert.Equal(Bytes(burst), WavAudioLength(wav));
        }

    }
}
