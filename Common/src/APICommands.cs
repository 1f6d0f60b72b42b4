namespace Common
{
    /// <summary>
    /// Holds the enum values for all supported IPRS API commands
    /// </summary>
    public enum APICommands
    {
        /// <summary>
        /// Generic acknowledgement
        /// </summary>
        ACK = 1,
        /// <summary>
        /// Used to authorize a client login
        /// </summary>
        AUTHORIZE = 100,
        /// <summary>
        /// Used to request all existing sessions between two dates
        /// </summary>
        GET_ALL_SESSIONS = 101,
        /// <summary>
        /// Used to request the sessions from one particular user between two dates 
        /// </summary>
        GET_SESSIONS_BY_USER = 104,
        /// <summary>
        /// Used to request all existing bursts from one user
        /// </summary>
        GET_BURSTS_BY_USER = 105,
        /// <summary>
        /// Used to request an audio stream from a session
        /// </summary>
        STREAM = 106,
        /// <summary>
        /// A command containing session rules and states
        /// </summary>
        SERVER_PROMPT = 107,
        /// <summary>
        /// Used to request an audio stream from a burst
        /// </summary>
        BURSTS_STREAM= 110,
        /// <summary>
        /// Used to request session data between two dates
        /// </summary>
        GET_SESSIONS_BY_DATES = 111,
        /// <summary>
        /// Used to request a session record
        /// </summary>
        GET_ALL_BURSTS_SESSION = 112,
        /// <summary>
        /// Numbers are fixed values of the server protocol, with gaps such as 102, 103, 108, 109
        /// and 113, so they must not be renumbered. Requests a burst's audio as a download.
        /// </summary>
        DOWNLOAD_BURST = 114
    }
}
