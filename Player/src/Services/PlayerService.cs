/*
 * Streams a session's audio from the server and plays it through NAudio as a shared IPlayerService
 * export. Play or PlayBursts resets the output, sends a request through the streamer service and
 * arms a watchdog timer. Packets then arrive at AddAudio through the AudioReceived event. AddAudio
 * starts playback after one second of buffering, marks bursts on sequence-id jumps, drops repeated
 * ids, optionally writes audio to binary files, and requests the next span after each batch. A 500
 * ms timer publishes the playback position, and Stop sends an empty request and releases the
 * device. SetSession must come before any request, because every request reads the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Windows.Threading;

using NAudio.Wave;   //part of Package Manager. For more read: https://www.codeproject.com/Articles/501467/Working-with-NAudio-for-Basic-Audio-Operations

using Common;
using Common.Models;

using log4net;
using Common.Services;
using Common.Interfaces;
using System.Composition;

namespace Player.Services
{
    //-------------------------------------------------------------------------
    // DESCRIPTION
    //-------------------------------------------------------------------------
    /*  Holds the playback logic. Receives incoming audio packets from the listen client
        and plays them via NAudio. Communicates with other components via published events, 
        such as updating the GUI or logging.
    */
    //-------------------------------------------------------------------------
    [Export(typeof(IPlayerService))]
    [Shared]
    public class PlayerService : Common.Services.BaseService, IPlayerService
    {
        //-------------------------------------------------------------------------
        // VARIABLES
        //-------------------------------------------------------------------------
        //passing
        IStreamerService streamer;
        IStorageService storage;
        IErrorHandlerService errorHandler;
        IFileService fileService;

        //NAudio
        private WaveOut outputSound;
        /// <summary>
        /// Shared by every play: created once, emptied by InitializePlayerMembers, and capped at
        /// 800000 bytes.
        /// </summary>
        private BufferedWaveProvider waveProvider;
        /// <summary>
        /// Gate for AddAudio, which ignores packets while this is false. Stop sends the clearing
        /// request and releases the device only when it is true.
        /// </summary>
        private bool playing;
        private bool isBufferReady = false;
        /// <summary>
        /// Progress timer that calls Run every 500 ms.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Watchdog started by each audio request and stopped by each packet AddAudio handles while
        /// playing. If it fires after 7 seconds, the stream is treated as failed.
        /// </summary>
        private readonly DispatcherTimer stream_timer = new DispatcherTimer();
        /// <summary>
        /// Supplies the session id, type, recipient and bursts to every request; it is set by
        /// SetSession.
        /// </summary>
        private Session sessionToStream;

        //for lost packets
        bool streamStarted;
        /// <summary>
        /// Sequence id of the last accepted packet, where 0 means none yet. That 0 keeps the first
        /// packet from being taken as a burst jump, and Stop resets it.
        /// </summary>
        private ulong prevSeqID;
        /// <summary>
        /// The burst file, "ChannelAudio.bin" under the storage binary path. Only ShouldSaveAudio
        /// sets it, so it is null until a SaveAudio event arrives.
        /// </summary>
        private string audioFilePath;
        private string binFilePath;
        /// <summary>
        /// Name shared by the file helpers. CreateWaveFile names its .wav from whatever value was
        /// assigned last.
        /// </summary>
        private string fileName;
        private bool shouldSaveAudio;
        /// <summary>
        /// Milliseconds of audio received since the last Play, PlayBursts or Stop; it is sent with
        /// each burst mark.
        /// </summary>
        private ulong time;
        /// <summary>
        /// True after ResetPlayerMembers fails to set up the device; read through Failed.
        /// </summary>
        private bool failed;

        /// <summary>
        /// Each write checks the count. Once it exceeds expected_packet_count (100), the next 30000
        /// span is requested and the count restarts at 0, so a request goes out on every 101st
        /// accepted packet.
        /// </summary>
        private int packet_counter
        {
            get
            {
                return inner_counter;
            }
            set
            {
                inner_counter = value;

                if (value > expected_packet_count)
                {
                    RequestNextBatch();
                    inner_counter = 0;
                }
            }
        }
        //how many packets are requested at a time
        private int expected_packet_count;
        /// <summary>
        /// Start of the next span RequestNextBatch will ask for; each play sets it 30000 past
        /// time_start.
        /// </summary>
        private ulong last_request_time;
        /// <summary>
        /// Makes AddAudio report the first packet of each play, once, as a completed request.
        /// </summary>
        private bool first_audio;
        private int inner_counter;
        //logger
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        //-------------------------------------------------------------------------
        // FUNCTIONS
        //-------------------------------------------------------------------------
        //import statement here.
        [ImportingConstructor]
        public PlayerService()
        {
            //configure logger
            log4net.Config.XmlConfigurator.Configure();

            //services
            storage = service_locator.GetService<IStorageService>();
            streamer = service_locator.GetService<IStreamerService>();
            errorHandler = service_locator.GetService<IErrorHandlerService>();
            fileService = service_locator.GetService<IFileService>();

            // Called without the try of ResetPlayerMembers, so a device setup failure throws out
            // of the constructor.
            InitializePlayerMembers();

            InitializeTimer();
            SubscribeToEvents();
            // Set after the subscriptions; packet_counter compares against this value.
            expected_packet_count = 100;
            // playing is still false, so this only zeroes prevSeqID and time and stops the
            // watchdog; no request is sent.
            Stop();
        }

        private void Run()
        {
            if (outputSound.PlaybackState == PlaybackState.Playing)
            {
                try
                {
                    // Converts the byte position to milliseconds, e.g. 32000 bytes at 8 kHz,
                    // 16-bit mono gives 32000*1000/16/1*8/8000 = 2000 ms.
                    double outputTimeFromBytes = (outputSound.GetPosition() * 1000.0) /
                      (outputSound.OutputWaveFormat.BitsPerSample) /
                      (outputSound.OutputWaveFormat.Channels) * 8 /
                      (outputSound.OutputWaveFormat.SampleRate);

                    eventService.GetEvent<UpdateBurstsUI>().Publish(outputTimeFromBytes);
                }
                catch (Exception e)
                {
                    // A failure reading the device stops the player and publishes PlaybackError,
                    // instead of letting the timer tick throw.
                    logger.Error(e);
                    Stop();
                    eventService.GetEvent<PlaybackError>().Publish();
                }
            }
        }

        private void OutputSound_PlaybackStopped
          (object sender, StoppedEventArgs e)
        {
            eventService.GetEvent<FinishedAudio>().Publish();
        }

        //Play audio from server method
        public void Play(ulong time_start, ulong time_end)
        {
            try
            {
                logger.Info("Play (Regular)");
                time = 0;
                // playing stays false through the reset and the request, so AddAudio drops any
                // packets arriving meanwhile.
                playing = false;
                ResetPlayerMembers();
                isBufferReady = false;
                // The first request covers time_start to time_end, and later batches start 30000
                // after time_start. For example, time_start 1000 gives next requests of
                // 31000–61000, then 61000–91000.
                last_request_time = time_start + 30000;
                first_audio = true;

                AddAudioRequest(time_start, time_end);

                // streamStarted holds the streamer's answer to the request just sent. If it is
                // false, the error handler reports an unresponsive server and playing stays false.
                if (!streamStarted)
                {
                    errorHandler.HandleStartStreamError(FailReason.ServerUnresponsive);
                    logger.Error("Stream error...");
                }
                else
                    playing = true;
            }
            catch (Exception ex)
            {
                // Any failure, including no session having been set, is only logged, and playing
                // stays false.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Same flow as Play, but asks only for the session's bursts.
        /// </summary>
        public void PlayBursts(ulong time_start, ulong time_end)
        {
            try
            {
                logger.Info("Play (Bursts)");
                time = 0;
                playing = false;
                first_audio = true;
                isBufferReady = false;
                ResetPlayerMembers();
                last_request_time = time_start + 30000;
                BurstAudioRequest(time_start, time_end);

                if (!streamStarted)
                {
                    errorHandler.HandleStartStreamError(FailReason.ServerUnresponsive);
                    logger.Error("Stream error...");
                }
                else
                    playing = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Sends a stream request for time_start..time_end carrying the storage token and the
        /// session's id, type and recipient, then starts the watchdog. Stop uses it with a 0..0
        /// span to clear the server stream, and RequestNextBatch uses it for each 30000 span.
        /// </summary>
        public void AddAudioRequest(ulong time_start, ulong time_end)
        {
            StreamRequestPacket packet = new StreamRequestPacket();
            packet.Initialize(storage.GetToken(), sessionToStream.session_id);
            packet.SetSpan(time_start, time_end);
            packet.SetSessionType(sessionToStream.session_type);
            packet.SetRecipientID(sessionToStream.receiver_id);
            logger.Info("Audio request: " + packet.Print());
            streamStarted = streamer.RequestAudio(packet);
            // The watchdog restarts on every request, including the clearing request sent by Stop,
            // which stops it again afterwards.
            stream_timer.Start();
        }

        public void BurstAudioRequest(ulong time_start, ulong time_end)
        {
            BurstsStreamRequestPacket packet = new BurstsStreamRequestPacket();

            //send burst times
            SpanList list = new SpanList();

            // Each burst of the session becomes one start–end span in the request.
            foreach (var burst in sessionToStream.bursts)
            {
                list.AddSpan(burst.time_start, burst.time_end);
            }

            packet.AddBurstsTimes(list);
            packet.Initialize(storage.GetToken(), sessionToStream.session_id);
            packet.SetSpan(time_start, time_end);
            packet.SetSessionType(sessionToStream.session_type);
            packet.SetRecipientID(sessionToStream.receiver_id);
            logger.Info("Bursts audio request: " + packet.Print());

            streamStarted = streamer.RequestAudio(packet);
            stream_timer.Start();
        }

        /// <summary>
        /// Sends a download request for a span. Unlike the stream requests, it leaves streamStarted
        /// and the watchdog untouched.
        /// </summary>
        public void DownloadBurstRequest(ulong time_start, ulong time_end)
        {
            DownloadBurstRequestPacket packet = new DownloadBurstRequestPacket();
            packet.Initialize(storage.GetToken(), sessionToStream.session_id);
            packet.SetSpan(time_start, time_end);
            packet.SetSessionType(sessionToStream.session_type);
            packet.SetRecipientID(sessionToStream.receiver_id);
            streamer.DownloadAudio(packet);
        }

        /// <summary>
        /// Asks for the 30000 span beginning at last_request_time and moves that start forward,
        /// e.g. from 31000 to 61000.
        /// </summary>
        private void RequestNextBatch()
        {
            AddAudioRequest(last_request_time, last_request_time + 30000);
            last_request_time += 30000;
        }

        private void AddAudio(AudioPacket packet)
        {
            // Runs even when not playing: the first packet after each play clears the storage's
            // missing flag and publishes CompletedRequest.
            if (first_audio)
            {
                storage.SetIsMissing(false);
                eventService.GetEvent<CompletedRequest>().Publish();
                first_audio = false;
            }

            // All other handling is skipped unless a play is active.
            if (playing)
            {

                // Any packet handled while playing stops the watchdog; the next request restarts
                // it.
                stream_timer.Stop();
                try
                {

                    // milliseconds = (bytes * 1000) / (bits-per-sample * channels * 8) / sample-rate
                    ulong milliseconds = (ulong)(packet.audio.Length * 1000.0 / outputSound.OutputWaveFormat.BitsPerSample / outputSound.OutputWaveFormat.Channels * 8 / outputSound.OutputWaveFormat.SampleRate);
                    // Example: a 320-byte packet is 320*1000/16/1*8/8000 = 20 ms. This is counted
                    // before the duplicate check, so repeated packets also advance time.
                    time += milliseconds;

                    // Playback begins once at least one second (16000 bytes) is buffered, and
                    // StartPlaying and the progress timer start with it.
                    if (!isBufferReady && waveProvider.BufferedDuration >= TimeSpan.FromSeconds(1))
                    {
                        isBufferReady = true;
                        outputSound.Play();
                        eventService.GetEvent<StartPlaying>().Publish();
                        timer.Start();
                    }

                    // prevSeqID 0 means no packet has been accepted since the last Stop, so the
                    // first packet never marks a burst. This check must come before
                    // ShouldAddSample, which overwrites prevSeqID.
                    if (prevSeqID != 0 && IsNewBurst(packet.sequenceID))
                    {
                        logger.Info("New burst beginning with audio sequence ID: " + packet.sequenceID + " and previous ID: " + prevSeqID);

                        // With saving on, the mark carries the burst file's contents, which
                        // GetBurstAudio then empties; with saving off, the audio is null.
                        if (shouldSaveAudio)
                            eventService.GetEvent<MarkBurst>().Publish(
                            (time, GetBurstAudio()));
                        else
                            eventService.GetEvent<MarkBurst>().Publish(
                          (time, null));
                    }

                    if (ShouldAddSample(packet.sequenceID))
                    {
                        // Files are written before AddSamples, so a packet rejected by a full
                        // buffer is still saved.
                        WriteToBinaryFile(packet.audio);
                        SaveChannelAudio(packet.audio);
                        waveProvider.AddSamples(packet.audio, 0, packet.audio.Length);
                        // Incrementing goes through the property setter, which may call
                        // RequestNextBatch.
                        packet_counter++;
                    }

                }
                catch (InvalidOperationException)
                {
                    // AddSamples throws this when the 800000-byte buffer would overflow. All
                    // buffered audio is discarded so streaming can continue.
                    logger.Error("BUFFER FULL." + waveProvider.BufferedBytes);
                    waveProvider.ClearBuffer();
                }
                catch (Exception e)
                {
                    // Other failures are logged and the packet is skipped.
                    logger.Error(e);
                }

            }

        }

        /// <summary>
        /// Returns true when the id jumps by more than 10 in either direction. Previous 50 and new
        /// 70 differ by 20, which is a burst; previous 70 and new 65 differ by 5, which is not.
        /// Branching on which id is larger keeps the unsigned subtraction from wrapping.
        /// </summary>
        private bool IsNewBurst(ulong seq)
        {
            if (prevSeqID > seq)
            {
                if (prevSeqID - seq > 10)
                    return true;

                return false;
            }

            if (seq - prevSeqID > 10)
                return true;

            return false;
        }

        /// <summary>
        /// Handles SaveAudio by storing the flag and pointing audioFilePath at ChannelAudio.bin
        /// under the storage binary path. Any old file is deleted so the burst file starts empty,
        /// and this runs for both true and false. The path is concatenated directly, so the storage
        /// path must end with its separator.
        /// </summary>
        private void ShouldSaveAudio(bool save)
        {
            logger.Info("Should save audio selected: " + save);
            Console.WriteLine(">> Should save audio selected: " + save);
            shouldSaveAudio = save;
            string channelDestination = storage.GetAudioBinaryPath();
            fileName = "ChannelAudio";
            audioFilePath = $"{channelDestination}{fileName}.bin";

            if (File.Exists(audioFilePath))
            {
                File.Delete(audioFilePath);
            }

        }

        /// <summary>
        /// Rejects and logs only a repeat of the immediately previous id; otherwise records the id
        /// as prevSeqID.
        /// </summary>
        private bool ShouldAddSample(ulong seqID)
        {
            if (seqID == prevSeqID)
            {
                logger.Warn("Sample not added with sequence ID: " + seqID);
                return false;
            }

            prevSeqID = seqID;
            return true;
        }

        /// <summary>
        /// Writes the burst file, only while saving is on; GetBurstAudio empties this file at each
        /// burst mark.
        /// </summary>
        private void WriteToBinaryFile(byte[] audio)
        {
            if (shouldSaveAudio)
                fileService.WriteBinary(audioFilePath, audio);
        }

        /// <summary>
        /// Writes the whole-channel file, channel_audio.bin, alongside the burst file;
        /// GetBurstAudio never clears it. Write errors are logged so the packet still plays.
        /// </summary>
        private void SaveChannelAudio(byte[] audio)
        {
            if (shouldSaveAudio)
            {

                try
                {
                    string channelDestination = storage.GetAudioBinaryPath();
                    fileName = "channel_audio";
                    string channelFilePath = $"{channelDestination}{fileName}.bin";
                    fileService.WriteBinary(channelFilePath, audio);
                }
                catch (Exception e)
                {
                    logger.Error(e);

                }
            }
        }

        /// <summary>
        /// Returns the burst file's bytes and then clears the file, so the next mark starts from an
        /// empty file. Any failure gives null.
        /// </summary>
        public byte[] GetBurstAudio()
        {
            try
            {
                byte[] audio = fileService.GetBinary(audioFilePath);
                fileService.ClearFile(audioFilePath);

                return audio;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Reads the remaining burst audio, then deletes both the channel and burst files. A failed
        /// delete is logged, but the audio is still returned.
        /// </summary>
        public byte[] GetFinalBurstAudio()
        {

            try
            {
                string channelDestination = storage.GetAudioBinaryPath();
                Console.WriteLine(">> GetFinalBurstAudio directory: " + channelDestination);
                fileName = "channel_audio";
                byte[] toReturn = GetBurstAudio();

                try
                {
                    File.Delete($"{channelDestination}{fileName}.bin");
                    File.Delete(audioFilePath);
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }

                return toReturn;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }

        }

        /// <summary>
        /// Returns the whole-channel recording and deletes both files, so a second call returns
        /// null. It also returns null when the file is absent or cannot be read.
        /// </summary>
        public byte[] GetChannelAudio()
        {

            string channelDestination = storage.GetAudioBinaryPath();
            fileName = "channel_audio";

            if (File.Exists($"{channelDestination}{fileName}.bin"))
            {

                logger.Info("Getting channel binary.");
                try
                {
                    byte[] data = fileService.GetBinary(channelDestination + fileName + ".bin");
                    Console.WriteLine("Audio length: " + data.Length.ToString());

                    //cleanup
                    fileService.DeleteFile(channelDestination + fileName + ".bin");
                    fileService.DeleteFile(audioFilePath);

                    return data;
                }
                catch (Exception e)
                {
                    logger.Error("failed to read audio: " + e);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the raw burst file into a .wav under storage.GetAudioPath(), treating the bytes
        /// as 8 kHz, 16-bit mono PCM, then deletes the raw file. The file is read whole into memory
        /// first, and FileShare.ReadWrite lets the read open a file that is also open for writing
        /// elsewhere.
        /// </summary>
        public void CreateWaveFile()
        {
            try
            {
                //create stream from audio byte file
                FileStream fs = new FileStream(audioFilePath,
                          FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(fs);
                
                RawSourceWaveStream wave = new RawSourceWaveStream(new MemoryStream(br.ReadBytes((int)fs.Length)), new WaveFormat(8000, 16, 1));   //convert data to wave format
                // Disposing the reader also closes fs; the audio has already been copied into the
                // MemoryStream.
                br.Dispose();

                Console.WriteLine(">> CreateWaveFile fileName: " + fileName);
                string wave_file_path = storage.GetAudioPath() + fileName + ".wav";
                WaveFileWriter.CreateWaveFile(wave_file_path, wave);  //create wave file

                File.Delete(audioFilePath);
            }
            catch (Exception ex)
            {
                // Errors such as an absent burst file are logged, and the raw file is left in
                // place.
                logger.Error("Failed to create wave file: " + ex);
            }

        }

        public void Stop()
        {
            try
            {
                if (playing)
                {
                    // Stopping a playing stream sends a 0..0 request, clears the missing flag,
                    // publishes CompletedRequest, stops and disposes the device, and deletes both
                    // save files. outputSound stays disposed until the next Play or PlayBursts
                    // recreates it.
                    AddAudioRequest(0, 0);   // clear stream request
                    storage.SetIsMissing(false);
                    eventService.GetEvent<CompletedRequest>().Publish();
                    outputSound.Stop(); // stop audio
                    outputSound.Dispose();
                    ClearAudioFiles();
                }

                // Runs whether or not a stream was playing, so the next stream's first packet is
                // not compared with this stream's ids.
                prevSeqID = 0;
                playing = false;
                time = 0;
                logger.Info("Stopped player");
                // Cancels the watchdog, including the one the clearing request has just started.
                stream_timer.Stop();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Deletes the burst and channel files. Errors are ignored so that callers such as Stop and
        /// SetSession carry on.
        /// </summary>
        private void ClearAudioFiles()
        {
            string channelDestination = storage.GetAudioBinaryPath();
            try
            {
                File.Delete(audioFilePath);
                File.Delete(channelDestination + "channel_audio.bin");
            }
            catch (Exception)
            {
            }
        }

        private void InitializePlayerMembers()
        {
            //WaveFormat = 8khz,16 bit, mono
            if (waveProvider is null)
            {
                waveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
            }
            else
            {
                waveProvider.ClearBuffer();
            }

            //dispose of existing wave out
            if (outputSound is null)
            {
                outputSound = new WaveOut();
            }
            else
            {
                // Each call disposes the old WaveOut, makes a new one and re-attaches
                // PlaybackStopped below, so handlers do not build up on one instance.
                outputSound.Dispose();
                outputSound = new WaveOut();
            }

            outputSound.Volume = 0.7f;
            outputSound.NumberOfBuffers = 2;
            // 800000 bytes holds 50 seconds at 16000 bytes per second.
            waveProvider.BufferLength = 800000;

            outputSound.PlaybackStopped
                += new EventHandler<StoppedEventArgs>(OutputSound_PlaybackStopped);

            outputSound.Init(waveProvider);
            failed = false;
        }

        /// <summary>
        /// Guards InitializePlayerMembers for Play and PlayBursts. On failure it sets failed and
        /// publishes ForceAppExitNoPlaybackDevice instead of throwing.
        /// </summary>
        private void ResetPlayerMembers()
        {
            try
            {
                InitializePlayerMembers();
            }
            catch (Exception e)
            {
                logger.Error(e);
                failed = true;
                eventService.GetEvent<ForceAppExitNoPlaybackDevice>().Publish();
            }
        }

        public bool Failed()
        {
            return failed;
        }

        private void InitializeTimer()
        {
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += (s, e) => Run();

            // Watchdog period: 7 seconds after a request with no handled packet publishes
            // StreamError and stops the player. The final Stop keeps the tick from repeating.
            stream_timer.Interval = TimeSpan.FromSeconds(7);
            stream_timer.Tick += (s, e) =>
            {
                PublishFailedStream();
                this.Stop();
                stream_timer.Stop();
            };
        }

        private void PublishFailedStream()
        {
            eventService.GetEvent<StreamError>().Publish();
        }

        private void SubscribeToEvents()
        {
            // Incoming packets go to AddAudio, and save choices go to ShouldSaveAudio.
            eventService.GetEvent<AudioReceived>().Subscribe(AddAudio);
            eventService.GetEvent<SaveAudio>().Subscribe(ShouldSaveAudio);

            logger.Info("Success");
        }

        /// <summary>
        /// Produces hex text without separators, e.g. { 0x0A, 0xFF } becomes "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        //set session
        public void SetSession(Session s)
        {
            // Must be set before any request. Replacing the session also deletes the previous save
            // files.
            sessionToStream = s;
            ClearAudioFiles();
        }

        public void ResetPlayer()
        {
           // Only deletes the save files and leaves playback state as it is.
           ClearAudioFiles();
        }
    }
}
