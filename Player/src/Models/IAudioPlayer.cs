/*
 * Contract for session audio players: start streaming for a span or its bursts, stop, and read
 * buffered audio back as bytes. BaseAudioPlayer implements every member except AddAudio, which it
 * leaves abstract.
 */
using Common.Models;

namespace Player.Models
{
    public interface IAudioPlayer 
    {
        void Stop();
        void SetSession(Session s);
        void Play(ulong s_time, ulong e_time);
        void PlayBursts(ulong s_time, ulong e_time);
        void CreateWaveFile();
        byte[] GetBurstAudio();
        byte[] GetFinalBurstAudio();
        byte[] GetChannelAudio();
        void ResetPlayer();
        void AddAudioRequest(ulong time_start, ulong time_end);
        void BurstAudioRequest(ulong time_start, ulong time_end);
        bool IsNewBurst(ulong seq);
        void ShouldSaveAudio(bool save);
        void SubscribeToEvents();
        void AddAudio(AudioPacket packet);
        void WriteToBinaryFile(byte[] audio);
        void SaveChannelAudio(byte[] audio);
        void ClearAudioFiles();
        bool Failed();
    }

}
