/*
 * Runs a dedicated thread that takes response tasks from the task service, converts their raw data
 * into packets and republishes them as events. Control data becomes a ResponsePacket sent through
 * ResponseReceived, followed by CompletedRequest. Live audio is sent through AudioReceived, and
 * downloaded audio through DownloadAudioReceived. While the archive is connected, encrypted audio
 * outside the stored key's time window triggers an EncryptionKeyModification request with modify
 * set. When that event arrives with modify cleared, the audio handler reloads the key from
 * storage. Data that fails to convert is dropped without an event.
 */
using Common.Interfaces;
using Common.Models;
using log4net;
using Prism.Events;
using System;
using System.Composition;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace Common.Services
{
    [Export(typeof(IResponseService)), Shared]
    public class ResponseService : BaseService, IResponseService
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ITaskService taskService;
        private IStorageService storage;
        private bool first_audio;

        private ResponsePacketHandler DataPacketHandler;
        private AudioPacketHandler AudioPacketHandler;

        [ImportingConstructor]
        public ResponseService()
        {
            // Configure the log
            log4net.Config.XmlConfigurator.Configure();

            taskService = service_locator.GetService<ITaskService>();
            storage = service_locator.GetService<IStorageService>();

            // Initialize the data and audio packet handler
            DataPacketHandler = new ResponsePacketHandler();
            AudioPacketHandler = new AudioPacketHandler();

            // Subscribe to events
            eventService.GetEvent<EncryptionKeyModification>().Subscribe((options) =>
            {
                // Only the cleared form reloads the key, so this handler takes no action on the
                // modify requests this class publishes.
                if (options.modify == false)
                {
                    AudioPacketHandler.UpdateEncryptionKey(storage.GetEncryptionKey());
                    logger.Info("Updating new encryption key");
                }
            });

            // Start the response service
            BeginServiceThread();
        }

        public void BeginServiceThread()
        {
            // Creates a thread to run the service thread
            Thread t = new Thread(BeginService);
            // The thread uses default settings, so it is a foreground thread and keeps the process
            // alive until the loop ends.
            t.Start();
        }
        /// <summary>
        /// Starts the processing loop used by the service thread to process incoming packets
        /// </summary>
        public void BeginService()
        {
            while (!taskService.IsCompleted())
            {
                try
                {
                    // With Prism's default subscription option, handlers run inside Publish on
                    // this thread. Handlers such as the download file writes therefore run here,
                    // one task at a time.
                    ResponseTask t = taskService.Pop();
                    HandleTask(t);
                }
                catch (InvalidOperationException e)
                {

                    // Only InvalidOperationException from Pop is caught, and it ends the loop;
                    // other exceptions leave the thread.
                    logger.Error(e.ToString());
                    // Attempted to complete queue before it was completed.
                    break;
                }
            }
            logger.Info("Response service ended.");
        }

        public void HandleTask(ResponseTask task)
        {
            switch (task.GetTaskType())
            {
                case TaskType.Control:
                    {
                        if (DataPacketHandler.TryConvert(task.GetData(), out ResponsePacket packet))
                        {
                            // Response handlers run before CompletedRequest stops the error
                            // handler's watchdog timer.
                            eventService.GetEvent<ResponseReceived>().Publish(packet);
                            eventService.GetEvent<CompletedRequest>().Publish();
                        }
                        break;
                    }
                case TaskType.Audio:
                    {
                        if (AudioPacketHandler.TryConvert(task.GetData(), out AudioPacket packet))
                        {
                            // If the audio packet was encrypted and we have a key
                            if (packet.is_encrypted && storage.IsArchiveConnected() && (packet.time > storage.GetEncryptionKeyEndTime()
                                || packet.time < storage.GetEncryptionKeyStartTime()))
                            {
                                // Modify the encryption key time
                                eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = true, start = packet.time });
                            }
                            // EncryptedAudio is raised for every encrypted live packet, whether or
                            // not a key was requested; the download branch does not raise it.
                            if (packet.is_encrypted)
                                eventService.GetEvent<EncryptedAudio>().Publish();
                            logger.Debug(packet.sequenceID);
                            eventService.GetEvent<AudioReceived>().Publish(packet);
                        }
                        break;
                    }
                case TaskType.Download:
                    {
                        if (AudioPacketHandler.TryConvert(task.GetData(), out AudioPacket packet))
                        {
                            // If the audio packet was encrypted and we have a key
                            if (packet.is_encrypted && storage.IsArchiveConnected() && (packet.time > storage.GetEncryptionKeyEndTime()
                                || packet.time < storage.GetEncryptionKeyStartTime()))
                            {
                                // Modify the encryption key time
                                eventService.GetEvent<EncryptionKeyModification>().Publish(new EncryptionKeyOptions() { modify = true, start = packet.time });
                            }
                            logger.Debug(packet.sequenceID);
                            // DownloadService subscribes to this event and appends each packet to
                            // its binary file.
                            eventService.GetEvent<DownloadAudioReceived>().Publish(packet);
                        }
                        break;
                    }
                default:
                    // Unknown task types are logged and skipped, and the loop continues.
                    logger.Error("Packet unrecognized: " + task.GetTaskType().ToString());
                    break;


            }
        }


    }
}
