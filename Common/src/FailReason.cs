/*
 * Values start at one and each later member adds one, so ServerUnresponsive equals 7.
 */
namespace Common
{
    public enum FailReason
    {
        ServerError = 1,
        NoData,
        InvalidToken,
        InvalidRequest,
        InvalidResponseFormat,
        UnrecognizedCommand,
        ServerUnresponsive
    }
}
