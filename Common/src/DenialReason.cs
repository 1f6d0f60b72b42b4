namespace Common
{
    /// <summary>
    /// The reasons that the login request can be denied
    /// from the server.
    /// </summary>
    public enum DenialReason
    {
        None = 0,
        ServerError = 1,
        WrongCredentials = 2,
        /// <summary>
        /// Unrecognized is -1 and is separate from the positive codes, so a plain cast of a server
        /// number may give a value not named here.
        /// </summary>
        Unrecognized = -1,
        ServerUnresponsive = 3,
        InvalidIP = 4
    }
}
