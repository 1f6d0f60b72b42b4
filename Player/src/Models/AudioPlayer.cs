/*
 * Plays streamed audio packets through NAudio for a player built on BaseAudioPlayer, and reports
 * progress and stream state through Prism events. The constructor sets up one BufferedWaveProvider
 * feeding a WaveOut, then wires two timers and the event subscriptions. AddAudio is the data path.
 * Each packet advances the running time and may mark a burst. Unless it repeats the previous
 * sequence id or falls outside the storage's encryption-key time window, it is also written to the
 * save files and queued for playback. Playback starts only once a second of audio is buffered, and
 * InternalPlay and InternalPlayBursts recreate the output and rearm that wait.
 */
using System;
using System.Windows.Threading;
using System.Reflection;

using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using NAudio.Wave;

using Common;
using Common.Models;
using Common.Services;

namespace Player.Models
{
    //-------------------------------------------------------------------------
    // DESCRIPTION
    //-------------------------------------------------------------------------
    /*  Holds the playback logic. Receives incoming audio packets from the listen client
        and plays them via NAudio. Communicates with other components via published events, s
        such as updating the GUI or logging.
    */
    //-------------------------------------------------------------------------
    public class AudioPlayer : BaseAudioPlayer
    {
        //-------------------------------------------------------------------------
        // VARIABLES
        //-------------------------------------------------------------------------
        private  WaveOut outputSound;
        private  BufferedWaveProvider waveProvider;
        /// <summary>
        /// Set once at least one second of audio is buffered and playback has started. It is
        /// cleared on each new play, so the next stream waits for its own second of buffering.
        /// </summary>
        private bool isBufferReady = false;
  

        //logger
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public AudioPlayer()
        {
            //configure logger
            log4net.Config.XmlConfigurator.Configure();

            // Runs first so that outputSound and waveProvider exist before any timer tick or
            // subscribed handler uses them.
            InitializePlayerMembers();
            InitializeTimer();
            SubscribeToEvents();
        }

        private void Run()
        {
            if (outputSound.PlaybackState == PlaybackState.Playing)
            {
  
                // Converts the device position in bytes to milliseconds using the output format.
                // At 8 kHz, 16-bit mono, a position of 16000 bytes gives 16000*1000/16/1*8/8000 =
                // 1000 ms.
                double outputTimeFromBytes = (outputSound.GetPosition() * 1000.0) /
                  (outputSound.OutputWaveFormat.BitsPerSample) /
                  (outputSound.OutputWaveFormat.Channels) * 8 /
                  (outputSound.OutputWaveFormat.SampleRate);

                // Published on every 500 ms tick while playing, so subscribers can move the
                // progress display.
                eventService.GetEvent<UpdateBurstsUI>().Publish(outputTimeFromBytes);
            }  
        }

        /// <summary>
        /// WaveOut raises this whenever playback stops, including after Stop is called on it, and
        /// it is turned into a FinishedAudio event.
        /// </summary>
        private void OutputSound_PlaybackStopped
          (object sender, StoppedEventArgs e)
        {
            eventService.GetEvent<FinishedAudio>().Publish();
        }

        public override void InternalPlay(ulong time_start, ulong time_end)
        {
            // Recreates the WaveOut and empties the buffer; the time span is not used here.
            InitializePlayerMembers();
            // Rearms the one-second buffering gate in AddAudio, so playback restarts only after
            // the new stream has buffered.
            isBufferReady = false;
        }

        /// <summary>
        /// Same reset as InternalPlay in the opposite order. The result is the same because
        /// InitializePlayerMembers does not read isBufferReady.
        /// </summary>
        public override void InternalPlayBursts(ulong time_start, ulong time_end)
        {
            isBufferReady = false;
            InitializePlayerMembers();
        }

        public override void AddAudio(AudioPacket packet)
        {
            // Any arriving packet shows the stream is alive, so the stream_timer watchdog is
            // stopped before it can declare the stream failed.
            stream_timer.Stop();

            try
            {
                // milliseconds = (bytes * 1000) / (bits-per-sample * channels * 8) / sample-rate
                ulong milliseconds = (ulong)(packet.audio.Length * 1000.0 / outputSound.OutputWaveFormat.BitsPerSample / outputSound.OutputWaveFormat.Channels * 8 / outputSound.OutputWaveFormat.SampleRate);
                // Example: a 1600-byte packet at 8 kHz, 16-bit mono is 1600*1000/16/1*8/8000 = 100
                // ms. time is advanced before the duplicate check below, so it counts every
                // received packet.
                time += milliseconds;

                // Playback needs a BufferedDuration of at least one second (16000 bytes at this
                // format) before it starts. Once isBufferReady is set, this block does not run
                // again until a new play resets it.
                if (!isBufferReady && waveProvider.BufferedDuration >= TimeSpan.FromSeconds(1))
                {
                    isBufferReady = true;
                    outputSound.Play();
                    eventService.GetEvent<StartPlaying>().Publish();
                    timer.Start();
                }

                // A sequence jump of more than 1000 marks a new burst; prevSeqID 0 means nothing
                // received yet.
                if (prevSeqID != 0 && IsNewBurst(packet.sequenceID))
                {
                    // With saving on, the mark carries the bytes returned by GetBurstAudio;
                    // otherwise the audio part of the tuple is null.
                    if (shouldSaveAudio)
                        eventService.GetEvent<MarkBurst>().Publish(
                        (time, GetBurstAudio()));
                    else
                        eventService.GetEvent<MarkBurst>().Publish(
                      (time, null));
                }

                // ShouldAddSample overwrites prevSeqID, so it must run after the burst check
                // above, which compares the new id with the previous packet's id.
                if (ShouldAddSample(packet.sequenceID))
                {
                    // Packets whose time lies outside the storage's encryption-key start–end
                    // window are not played. Instead, the player stops and publishes
                    // EncryptionKeyModification asking for a key starting at that packet's time.
                    // Both bounds are inclusive, so a packet exactly at the start or end time is
                    // accepted.
                    if (packet.time > storage.GetEncryptionKeyEndTime() || packet.time < storage.GetEncryptionKeyStartTime())
                    {
                        this.Stop();
                        eventService.GetEvent<EncryptionKeyModification>().Publish(
                        new EncryptionKeyOptions { modify = true, start = packet.time });
                    }
                    else
                    {
                        // Both save calls come before AddSamples, so a packet that then overflows
                        // the buffer is still written out.
                        WriteToBinaryFile(packet.audio);
                        SaveChannelAudio(packet.audio);
                        waveProvider.AddSamples(packet.audio, 0, packet.audio.Length);
                    }
                }
            }
            catch (InvalidOperationException )
            {
                // BufferedWaveProvider throws InvalidOperationException when AddSamples would
                // exceed BufferLength. All buffered audio is then dropped so later packets can be
                // queued again.
                logger.Error("BUFFER FULL." + waveProvider.BufferedBytes);
                waveProvider.ClearBuffer();
            }

        }

        public static string ByteArrayToString(byte[] ba)
        {
            // Produces hex text without separators, e.g. { 0x0A, 0xFF } gives "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        private bool ShouldAddSample(ulong seqID)
        {
            // Only a repeat of the immediately previous id is rejected. An older id arriving later
            // is accepted and becomes prevSeqID.
            if (seqID == prevSeqID)
            {
                logger.Warn("Sample not added with sequence ID: " + seqID.ToString());
                return false;
            }

            prevSeqID = seqID;
            return true;
        }

        public  override void Stop()
        {
            if (playing)
            {
                // Only while playing: the zero-span request and the device stop both happen before
                // base.Stop, which runs in every case.
                AddAudioRequest(0, 0);   // clear stream request
                outputSound.Stop(); // stop audio
            }

            base.Stop();

        }

        private void InitializePlayerMembers()
        {
            // Any failure here, such as having no playback device, sets failed and shows an error
            // message instead of throwing.
            try
            {
                //WaveFormat = 8khz,16 bit, mono
                if (waveProvider is null)
                {
                    waveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
                }
                else
                {
                    // The provider is reused across plays; only its buffered bytes are discarded.
                    waveProvider.ClearBuffer();
                }

                //dispose of existing wave out
                if (outputSound is null)
                {
                    outputSound = new WaveOut();
                }
                else
                {
                    // The WaveOut is disposed and replaced rather than reused, and PlaybackStopped
                    // is attached to each new instance below.
                    outputSound.Dispose();
                    outputSound = new WaveOut();
                }

                outputSound.Volume = 0.7f;
                outputSound.NumberOfBuffers = 2;
                // 800000 bytes is 50 seconds of 8 kHz, 16-bit mono audio (16000 bytes per second).
                // Adding past this raises the buffer-full exception handled in AddAudio.
                waveProvider.BufferLength = 800000;
                outputSound.PlaybackStopped
                    += new EventHandler<StoppedEventArgs>(OutputSound_PlaybackStopped);

                // Init binds the provider to the device, and the Play call in AddAudio relies on
                // it having succeeded.
                outputSound.Init(waveProvider);
                failed = false;
            }
            catch (Exception e)
            {
                logger.Error(e);
                failed = true;
                errorHandler.DisplayMessage((Common.Properties.Resources.msg_error_occured,
                                               Common.Properties.Resources.msg_error_no_playback_device,
                                               Common.Properties.Resources.msg_connect_device));
            }
        }

        private void InitializeTimer()
        {
            // Progress tick: Run is called twice a second and publishes only while the device is
            // playing.
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += (s, e) => Run();

            stream_timer.Interval = TimeSpan.FromSeconds(3);
            // Watchdog: if 3 seconds pass after it starts without AddAudio stopping it, a
            // StreamError is published and the player stops. The final stream_timer.Stop keeps the
            // tick from repeating.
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
    }
}
