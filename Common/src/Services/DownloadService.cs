/*
 * Downloads recorded audio bursts into WAV files, one at a time. DownloadAudio either sends a
 * request through the streamer or queues it behind the download already running. The download's
 * packets arrive through DownloadAudioReceived and are appended to a binary file for that
 * download. A repeated sequence ID ends the download with a WAV conversion, and a failed
 * DOWNLOAD_BURST response ends it with a failure toast. Both endings clear the busy flag and start
 * the next queued request. The flag, paths and last sequence ID describe only the download in
 * progress.
 */
using Common.Interfaces;
using Common.Models;
using log4net;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Composition;
using System.Linq;
using System.Reflection;

namespace Common.Services
{
    [Export(typeof(IDownloadService)), Shared]
    internal class DownloadService : BaseService, IDownloadService
    {
        /// <summary>
        /// Downloads requested while one is running wait here and start one at a time, in arrival
        /// order, from OnDownloadComplete or OnDownloadFailed.
        /// </summary>
        private Queue<(Session, Burst)> download_tasks;
        private IFileService file_service;
        private IStreamerService streamer;
        private IStorageService storage;
        private INotificationService toast_service;
        /// <summary>
        /// Set by RequestDownload and cleared by OnDownloadComplete or OnDownloadFailed;
        /// DownloadAudio uses it to choose between queueing and starting.
        /// </summary>
        private bool download_in_process;

        private Burst current_burst;
        private string download_path;
        private string filename;
        /// <summary>
        /// Starts as the bare storage binary path; RequestDownload replaces it with a tick-stamped
        /// .bin name for each download.
        /// </summary>
        private string binary_path;

        /// <summary>
        /// Sequence ID of the last packet written; a packet repeating it marks the end of the
        /// download.
        /// </summary>
        private ulong prev_sequence;
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [ImportingConstructor]
        public DownloadService()
        {
            // Configure the log
            log4net.Config.XmlConfigurator.Configure();

            file_service = service_locator.GetService<IFileService>();
            streamer = service_locator.GetService<IStreamerService>();
            storage = service_locator.GetService<IStorageService>();
            toast_service = service_locator.GetService<INotificationService>();
            binary_path = storage.GetAudioBinaryPath();

            download_tasks = new Queue<(Session, Burst)>();

            // Subscribe to events
            SubscribeToEvents();
        }

        public void DownloadAudio(Session session, Burst burst)
        {
            // The toast is shown even when the request only joins the queue.
            toast_service.NotifyInfo(Properties.Resources.msg_downloading);

            if (download_in_process)
                download_tasks.Enqueue((session, burst));
            else
                RequestDownload((session, burst));
        }

        public void HandleResponse(ResponsePacket p)
        {

            switch (p.command)
            {
                case APICommands.DOWNLOAD_BURST:

                    // Check if the download was successful
                    logger.Info("Handling Download error.");
                    // Only a failed or erroneous DOWNLOAD_BURST response ends a download here; a
                    // successful one leaves it waiting for audio packets.
                    if (p.RequestFailed() || p.RequestError())
                    {
                        OnDownloadFailed();
                    }
                    break;
            }
        }

        public void OnAudioReceived(AudioPacket packet)
        {
            // The repeated packet's audio is not written. Example: sequence IDs 1, 2, 3, 3 write
            // three packets, then complete.
            if (prev_sequence == packet.sequenceID)
            {
                OnDownloadComplete();
                return;
            }
            // WriteBinary appends, so packets build up in the file in arrival order.
            file_service.WriteBinary(binary_path, packet.audio);
            prev_sequence = packet.sequenceID;
        }

        public void OnDownloadComplete()
        {
            // Converts to a wav file
            bool success = file_service.BinToWavFile(binary_path, download_path);
            if (!success)
            {
                toast_service.NotifyFail(Properties.Resources.msg_download_fail);
            }
            else
            {
                // The binary file is deleted only after a successful conversion; a failed one
                // leaves it on disk.
                toast_service.NotifySuccess(Properties.Resources.msg_download_complete);
                // Delete the binary file
                file_service.DeleteFile(binary_path);
            }

            // Check if downloads remain
            download_in_process = false;
            // The busy flag is cleared first so that RequestDownload can set it again for the next
            // queued item.
            if (download_tasks.Count() > 0)
            {
                RequestDownload(download_tasks.Dequeue());
                return;
            }
        }

        public void RequestDownload((Session, Burst) download)
        {
            download_in_process = true;
            // Reset when this download starts, not when it is queued, so a running one keeps its end check.
            prev_sequence = 0;
            (Session session, Burst b) = download;
            current_burst = b;
            download_path = file_service.FormatBurstFilePath(current_burst.talker_name, session.session_name,
                session.session_type, current_burst.time_start);
            // Appending UTC ticks gives each download its own binary file, so appended packets
            // never land on an earlier download's data.
            binary_path = storage.GetAudioBinaryPath() + DateTime.UtcNow.Ticks.ToString() + ".bin";

            // Create a download request packet
            DownloadBurstRequestPacket packet = new DownloadBurstRequestPacket();
            // The request carries the stored token and session ID, the burst's start and end
            // times, the session type and the receiver ID.
            packet.Initialize(storage.GetToken(), session.session_id);
            packet.SetSpan(current_burst.time_start, current_burst.time_end);
            packet.SetSessionType(session.session_type);
            packet.SetRecipientID(session.receiver_id);
            streamer.DownloadAudio(packet);
        }

        /// <summary>
        /// Clears the busy flag and starts the next queued download, as a completion does.
        /// </summary>
        private void OnDownloadFailed()
        {
            logger.Error("Download failed.");
            toast_service.NotifyFail(Properties.Resources.msg_download_fail);
            download_in_process = false;
            if (download_tasks.Count() > 0)
                RequestDownload(download_tasks.Dequeue());
        }

        private void SubscribeToEvents()
        {
            eventService.GetEvent<DownloadAudioReceived>().Subscribe(OnAudioReceived);
            eventService.GetEvent<ResponseReceived>().Subscribe(HandleResponse);
        }

    }
}
