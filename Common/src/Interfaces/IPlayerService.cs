using Common.Models;

namespace Common.Interfaces
{
    public interface IPlayerService
    {
        /// <summary>
        /// Stop the player from playing audio
        /// </summary>
        void Stop();

        /// <summary>
        /// Set the session to be played from later
        /// </summary>
        /// <param name="s">selected session</param>
        void SetSession(Session s);

        /// <summary>
        /// Play audio from a request given a start and end time
        /// </summary>
        /// <param name="s_time">start time</param>
        /// <param name="e_time">end time</param>
        void Play(ulong s_time, ulong e_time);

        /// <summary>
        /// play audio for a burst given start and send times
        /// </summary>
        /// <param name="s_time">start time</param>
        /// <param name="e_time">end time</param>
        void PlayBursts(ulong s_time, ulong e_time);

        /// <summary>
        /// request a burst stream as a download
        /// </summary>
        /// <param name="time_start">download start time</param>
        /// <param name="time_end">download end time</param>
        void DownloadBurstRequest(ulong time_start, ulong time_end);

        /// <summary>
        /// Writes the audio gathered so far out to a wave file.
        /// </summary>
        void CreateWaveFile();

        /// <summary>
        /// get the audio from a list of audio packets for a burst audio
        /// </summary>
        /// <returns>burst audio</returns>
        byte[] GetBurstAudio();

        /// <summary>
        /// Returns the audio for the last burst.
        /// </summary>
        byte[] GetFinalBurstAudio();

        /// <summary>
        /// Returns the audio for the whole channel.
        /// </summary>
        byte[] GetChannelAudio();

        /// <summary>
        /// Clears the player state before the next request.
        /// </summary>
        void ResetPlayer();

        /// <summary>
        /// True when the last request failed.
        /// </summary>
        bool Failed();
    }
}
