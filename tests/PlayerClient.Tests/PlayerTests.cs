using System;
using System.IO;
using System.Linq;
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

        private Session Load(ulong sessionId)
        {
            var session = fx.LoadSession(sessionId, Day, Day + 23 * Hour);
            player.SetSession(session);
            return session;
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
            var session = Load(1001);

            fx.Next<StartPlaying>(() => player.Play(session.bursts[0].time_start, session.bursts.Last().time_end));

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

            // The first request gets 30 s; audio past it only comes from the next batch's request.
            var packet = fx.Next<AudioReceived, AudioPacket>(p => p.time > start + Server.StreamWindowMs,
                () => player.Play(start, session.bursts.Last().time_end));

            Assert.Equal(start + Server.StreamWindowMs + Server.PacketMs, packet.time);
        }

        [Fact]
        public void EncryptedSessionPlaysWithTheArchiversKey()
        {
            var session = Load(1002);
            Burst burst = session.bursts[0];
            // PlayerViewModel.SetSession asks the archiver for the session's key.
            Assert.True(fx.Get<IArchiverService>().GetEncryptionKey(burst.time_start));

            var packet = fx.Next<AudioReceived, AudioPacket>(p => p.sessionID == 1002, () => player.Play(burst.time_start, burst.time_end));

            Assert.True(packet.is_encrypted);
            Assert.Equal(AudioMaker.Tone(burst.sender_id, packet.time, packet.time + Server.PacketMs), packet.audio);
        }

        [Fact]
        public void SavedChannelAudioBecomesAWavOfItsLength()
        {
            var session = Load(1006);
            int expected = session.bursts.Sum(Bytes);
            int received = 0;
            var arrived = fx.Collect<AudioReceived, AudioPacket>(p => p.sessionID == 1006);
            fx.Events.GetEvent<SaveAudio>().Publish(true);
            try
            {
                player.Play(session.bursts[0].time_start, session.bursts.Last().time_end);
                while (received < expected && arrived.TryTake(out AudioPacket p, 10000))
                    received += p.audio.Length;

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
