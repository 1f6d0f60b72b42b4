namespace Common
{
    /// <summary>
    /// the reasons that the application can shut down
    /// </summary>
    public enum ShutdownReason
    {
        /// <summary>
        /// Starts at 1; the default value 0 is not a named reason.
        /// </summary>
        NO_DEVICE=1,
        ERROR,
        WINDOW_CLOSED,
        NOT_ADMIN,
        MULTI_PROCESS
    }
}
