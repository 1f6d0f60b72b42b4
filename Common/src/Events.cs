using Prism.Events;
using Common.Models;

namespace Common
{
    /// <summary>
    /// Prism's event aggregator identifies events by type, so each class here is a separate
    /// channel, and its generic argument fixes the payload.
    /// </summary>
    public class LoginAuthorized : PubSubEvent { }
    public class ErrorEvent : PubSubEvent { }
    public class NoDataEvent : PubSubEvent { }
    /// <summary>
    /// ArchiverService publishes this with modify=false after every key it stores, and its own
    /// subscriber acts only on modify=true, so publishing does not start another fetch.
    /// </summary>
    public class EncryptionKeyModification : PubSubEvent<EncryptionKeyOptions> { }
    public class RefreshToken : PubSubEvent { }
    public class SaveAudio : PubSubEvent<bool> { }
    public class DataPacketError : PubSubEvent { }
    public class ServerUnresponsive : PubSubEvent { }
    public class HideViews : PubSubEvent { }
    public class WindowClosed : PubSubEvent { }
    public class TimeoutInactivity : PubSubEvent { }
    /// <summary>
    /// Parameterless events carry no data, so subscribers can only react to the fact that the event
    /// happened.
    /// </summary>
    public class PendingRequest : PubSubEvent<int> { }

    /// <summary>
    /// Used to trigger re-login attempt since refresh token is likely outdated
    /// string parameter is always null - Empty
    /// </summary>
    public class TokenRefreshComplete : PubSubEvent<string> { }

    /// <summary>
    /// byte[] is new packet and ulong is sequence id of packet
    /// </summary>
    public class MarkBurst : PubSubEvent<(ulong, byte[])> { }
    public class EncryptedAudio : PubSubEvent { }
    public class StartPlaying : PubSubEvent { }
    public class UpdateBurstsUI : PubSubEvent<double> { }
    public class SessionSelected : PubSubEvent<Session> { }
    public class UserSessionSelected : PubSubEvent<Session> { }

    /// <summary>
    /// Indicates TCP message that could be audio request has been sent. This event should always save the time.
    /// </summary>
    public class RequestSent : PubSubEvent { }
    public class FinishedAudio : PubSubEvent { }
    /// <summary>
    /// LoginAuthorized, declared above, is handled by ArchiverService, which starts an asynchronous
    /// archiver check.
    /// </summary>
    public class Logout : PubSubEvent { }
    public class PlaybackError : PubSubEvent { }

    /// <summary>
    /// Event to trigger calculation of time user should reasonable expect to wait after receiving a packet, this should be triggered AFTER
    /// a successful request for data is completed. Use RequestSent to update the "send" time of the packet.
    /// </summary>
    public class CompletedRequest : PubSubEvent { }
    public class ResponseReceived : PubSubEvent<ResponsePacket> { }
    public class AudioReceived : PubSubEvent<AudioPacket> { }
    public class LoginFailed : PubSubEvent<DenialReason> { }
    public class ViewActivated : PubSubEvent<int> { }
    public class UsersUpdated : PubSubEvent<System.Collections.Generic.List<User>> { }
    public class SessionsUpdated : PubSubEvent<System.Collections.Generic.List<BasicSessionInfo>> { }
    public class LanguageChanged : PubSubEvent<string> { }
    public class WarnUser : PubSubEvent<(string, string, string)> { }
    public class LoadMoreAudio : PubSubEvent<Session> { }
    public class StreamError : PubSubEvent { }
    public class ForceAppExit : PubSubEvent<(string, string)> { }
    public class ForceAppExitNoPlaybackDevice : PubSubEvent { }
    public class ServerTimeoutModified : PubSubEvent { }
    public class DownloadAudioReceived : PubSubEvent<AudioPacket> { }
    public class DownloadAudio : PubSubEvent<(Session, Burst)> { }
}
