/*
 * Asks a streaming service for a session's audio and buffers the received audio in binary files,
 * either for one time span or for that span plus the session's burst times. Subclasses supply the
 * playback start and the handling of each incoming packet. Play and PlayBursts call that hook,
 * send the request, and set playing only if the streamer accepted it. SetSession must come first,
 * because the requests read the session's id, type, receiver and bursts. ShouldSaveAudio sets the
 * working file path and turns saving on, and the Get methods read the files back and then delete
 * or empty them.
 */
using NAudio.Wave;
using Prism.Events;
using System;
using System.IO;

using System.Reflection;
using System.Windows.Threading;
using Common;
using Common.Models;
using Common.Interfaces;

namespace Player.Models
{
    public abstract class BaseAudioPlayer : IAudioPlayer
    {
        protected IStreamerService streamer;
        protected IStorageService storage;
        protected IErrorHandlerService errorHandler;

        protected BasicServiceLocator service_locator;
        protected IEventAggregator eventService;

        /// <summary>
        /// Set by SetSession and read by both request builders; a request made while it is null
        /// throws.
        /// </summary>
        protected Session sessionToStream;

        protected ulong time;
        protected bool playing;
        /// <summary>
        /// Holds the result of the last streamer.RequestAudio call, which Play and PlayBursts check
        /// right after sending.
        /// </summary>
        protected bool streamStarted;
        /// <summary>
        /// Reference for IsNewBurst; Stop resets it to 0.
        /// </summary>
        protected ulong prevSeqID;

        /// <summary>
        /// Gates WriteToBinaryFile and SaveChannelAudio; it stays false until ShouldSaveAudio(true)
        /// runs.
        /// </summary>
        protected bool shouldSaveAudio;
        protected string audioFilePath;
        protected string binFilePath;
        /// <summary>
        /// Shared by several methods: ShouldSaveAudio sets it to "ChannelAudio", while
        /// SaveChannelAudio and the Get methods set it to "channel_audio". CreateWaveFile names the
        /// .wav after whichever value was set last.
        /// </summary>
        protected string fileName;

        public bool failed = false;

        public abstract void InternalPlay(ulong s_time, ulong e_time);
        public abstract void InternalPlayBursts(ulong s_time, ulong e_time);
        public abstract void AddAudio(AudioPacket packet);

        protected readonly DispatcherTimer timer = new DispatcherTimer();
        protected readonly DispatcherTimer stream_timer = new DispatcherTimer();
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public BaseAudioPlayer()
        {
            // Resolves every service through a new locator, so the services must already be
            // registered when a player is constructed.
            log4net.Config.XmlConfigurator.Configure();
            service_locator = new BasicServiceLocator();
            eventService = service_locator.GetService<IEventAggregator>();
            storage = service_locator.GetService<IStorageService>();
            errorHandler = service_locator.GetService<IErrorHandlerService>();
            streamer = service_locator.GetService<IStreamerService>();
        }

        public void Play(ulong s_time, ulong e_time)
        {
            logger.Info("Play (Regular)");
            time = 0;
            playing = false;

            // The subclass hook runs before the request is sent, so playback is prepared before
            // audio can arrive.
            InternalPlay(s_time, e_time);
            AddAudioRequest(s_time, e_time);

            if (!streamStarted)
            {
                errorHandler.HandleStartStreamError(FailReason.ServerUnresponsive);
                logger.Error($"Stream error...");
            }
            else
                playing = true;
        }

        public virtual void Stop()
        {
            prevSeqID = 0;
            playing = false;
            time = 0;
        }

        public void SetSession(Session s) 
        {
            sessionToStream = s;
            ClearAudioFiles();
        }

        public bool IsNewBurst(ulong seq)
        {
            // This assumes sequence delta between two bursts isn't going to exceed 1000
            if (Math.Abs((long)(seq - prevSeqID)) > 1000)
                return true;
            else
                return false;
        }

        public void PlayBursts(ulong s_time, ulong e_time)
        {
            logger.Info("Play (Bursts)");
            time = 0;
            playing = false;

            // Same order as Play, but the request also carries every burst's time span.
            InternalPlayBursts(s_time, e_time);
            BurstAudioRequest(s_time, e_time);
            
            if (!streamStarted)
            {
                errorHandler.HandleStartStreamError(FailReason.ServerUnresponsive);
                logger.Error($"Stream error...");
            }
            else
                playing = true;
        }

        public void CreateWaveFile()
        {
            try
            {
                FileStream fs = new FileStream(audioFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(fs);
                // The raw bytes are treated as 8 kHz, 16-bit, mono PCM. The whole file is read
                // into memory, and files over int.MaxValue bytes do not fit the cast.
                RawSourceWaveStream wave = new RawSourceWaveStream(new MemoryStream(br.ReadBytes((int)fs.Length)), new WaveFormat(8000, 16, 1));
                fs.Close();
                string waveFilePath = storage.GetAudioPath() + fileName + ".wav";
                WaveFileWriter.CreateWaveFile(waveFilePath, wave);
                // The raw file is deleted only after the .wav is written, so on any exception it
                // is kept and the error is only logged.
                File.Delete(audioFilePath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to create wave file: " + e);
            }
        }

        public void ClearAudioFiles()
        {
            string path = storage.GetAudioBinaryPath();
            try
            {
                // File.Delete throws on a null path, and audioFilePath stays null until
                // ShouldSaveAudio runs. Any other failure is swallowed without logging.
                if (audioFilePath != null)
                    File.Delete(audioFilePath);
                File.Delete(path + "channel_audio.bin");
            }
            catch (Exception) { }
        }

        public void WriteToBinaryFile(byte[] audio)
        {
            try
            {
                if (shouldSaveAudio)
                {
                    // Append mode creates the file if it is missing, so packets pile up across
                    // calls until GetBurstAudio empties the file.
                    BinaryWriter bw = new BinaryWriter(File.Open(audioFilePath, FileMode.Append));
                    bw.Write(audio);
                    bw.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        public void SaveChannelAudio(byte[] audio)
        {
            if (shouldSaveAudio)
            {
                try
                {
                    string path = storage.GetAudioBinaryPath();
                    fileName = "channel_audio";
                    // Writes to a fixed channel_audio.bin that is separate from audioFilePath;
                    // GetChannelAudio reads it.
                    BinaryWriter bw = new BinaryWriter(File.Open(path + fileName + ".bin", FileMode.Append));
                    bw.Write(audio);
                    bw.Close();
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
        }

        public byte[] GetBurstAudio()
        {
            try
            {
                using (FileStream fs = new FileStream(audioFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    BinaryReader br = new BinaryReader(fs);
                    byte[] ret = br.ReadBytes((int)fs.Length);
                    // Truncating after the read means the next call returns only the bytes
                    // appended since then. On any failure, such as a missing file or a null path,
                    // the method returns null.
                    File.WriteAllText(audioFilePath, string.Empty); // Make binary file empty

                    return ret;
                }
            }
            catch (Exception) { return null; }
        }

        public byte[] GetFinalBurstAudio()
        {
            try
            {
                string path = storage.GetAudioBinaryPath();
                fileName = "channel_audio";
                // Takes whatever is still in audioFilePath and then deletes both working files. A
                // delete failure is logged, and the bytes are still returned.
                byte[] ret = GetBurstAudio();
                try
                {
                    File.Delete(path + fileName + ".bin");
                    File.Delete(audioFilePath);
                }
                catch (Exception e) { logger.Error(e); }

                return ret;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }
        }

        public byte[] GetChannelAudio()
        {
            string path = storage.GetAudioBinaryPath();
            fileName = "channel_audio";
            if (File.Exists(path + fileName + ".bin"))
            {
                try
                {
                    FileStream fs = new FileStream(path + fileName + ".bin", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    BinaryReader br = new BinaryReader(fs);
                    byte[] ret = br.ReadBytes((int)fs.Length);
                    fs.Close();

                    // The file is read once and then deleted along with audioFilePath, so a second
                    // call returns null until more audio is saved.
                    File.Delete(path + fileName + ".bin");
                    File.Delete(audioFilePath);
                    return ret;
                }
                catch (Exception e)
                {
                    logger.Error("failed to read audio: " + e);
                    return null;
                }
            }
            else
                return null;
        }

        public void ResetPlayer() { ClearAudioFiles(); }

        public void AddAudioRequest(ulong time_start, ulong time_end)
        {
            StreamRequestPacket packet = new StreamRequestPacket();
            // Needs the storage token and a session already set by SetSession.
            packet.Initialize(storage.GetToken(), this.sessionToStream.session_id);
            packet.SetSpan(time_start, time_end);
            packet.SetSessionType(this.sessionToStream.session_type);
            packet.SetRecipientID(this.sessionToStream.receiver_id);
            logger.Info($"Audio request: {packet.Print()}");
            // Play and PlayBursts rely on this assignment to decide between reporting
            // ServerUnresponsive and setting playing.
            streamStarted = streamer.RequestAudio(packet);
        }

        public void BurstAudioRequest(ulong time_start, ulong time_end)
        {
            BurstsStreamRequestPacket packet = new BurstsStreamRequestPacket();
            SpanList burstsTimes = new SpanList();
            // Each burst adds one start/end pair.
            foreach (Burst burst in this.sessionToStream.bursts)
                burstsTimes.AddSpan(burst.time_start, burst.time_end);

            packet.AddBurstsTimes(burstsTimes);
            packet.Initialize(storage.GetToken(), this.sessionToStream.session_id);
            packet.SetSpan(time_start, time_end);
            packet.SetSessionType(this.sessionToStream.session_type);
            packet.SetRecipientID(this.sessionToStream.receiver_id);
            logger.Info($"Bursts audio request: {packet.Print()}");
            streamStarted = streamer.RequestAudio(packet);
        }

        public void ShouldSaveAudio(bool save)
        {
            shouldSaveAudio = save;
            string path = storage.GetAudioBinaryPath();
            fileName = "ChannelAudio";
            // Sets the path even when save is false, and deletes any leftover file so saving
            // always starts from empty.
            audioFilePath = path + fileName + ".bin";
            if (File.Exists(audioFilePath))
            {
                File.Delete(audioFilePath);
            }
        }

        public void SubscribeToEvents()
        {
            // Incoming AudioReceived packets reach the subclass's AddAudio, and SaveAudio events
            // toggle saving.
            this.eventService.GetEvent<AudioReceived>().Subscribe(AddAudio);
            this.eventService.GetEvent<SaveAudio>().Subscribe(ShouldSaveAudio);
            logger.Info("Success");
        }

        /// <summary>
        /// Returns the public failed field, which starts false.
        /// </summary>
        public bool Failed() { return failed; }
    }

}   
