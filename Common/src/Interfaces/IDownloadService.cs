using Common.Models;

namespace Common.Interfaces
{
    public interface IDownloadService
    {
        /// <summary>
        /// Downloads audio for one burst of the given session.
        /// </summary>
        void DownloadAudio(Session session, Burst burst);

        /// <summary>
        /// Request the download audio for a burst request from a session event
        /// </summary>
        /// <param name="download"></param>
        void RequestDownload((Session, Burst) download);

        /// <summary>
        /// Gets called for each audio packet that belongs to the download in progress.
        /// </summary>
        void OnAudioReceived(AudioPacket packet);

        /// <summary>
        /// Runs once all packets for the download have arrived.
        /// </summary>
        void OnDownloadComplete();

        /// <summary>
        /// Handles server replies sent during a download.
        /// </summary>
        void HandleResponse(ResponsePacket p);
    }
}
