using Common.Models;

namespace Common.Interfaces
{
    public interface IStreamerService
    {
        /// <summary>
        /// Request an audio stream from the server
        /// </summary>
        /// <param name="p">the request packet</param>
        /// <returns>true for successful request</returns>
        bool RequestAudio(RequestPacket p);

        /// <summary>
        /// Request the download audio for a burst request
        /// </summary>
        /// <param name="p">the download request packet</param>
        void DownloadAudio(RequestPacket p);
        /// <summary>
        /// Stops the stream in progress.
        /// </summary>
        void EndStream();
    }
}
